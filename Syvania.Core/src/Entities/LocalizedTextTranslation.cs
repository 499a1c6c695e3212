/*
 * Keys each translation by entity type name, entity id, field name and target language. It stores
 * the translated text, its source language and whether it was machine generated.
 */
using System.ComponentModel.DataAnnotations;
using Syvania.Core.Common;

namespace Syvania.Core.Entities;

/// <summary>
/// Translated text for one stable source field with provenance metadata.
/// </summary>
public sealed class LocalizedTextTranslation : EntityBase
{
    [Required]
    [MaxLength(80)]
    public string EntityType { get; set; } = string.Empty;

    public Guid EntityId { get; set; }

    [Required]
    [MaxLength(80)]
    public string FieldName { get; set; } = string.Empty;

    [Required]
    [MaxLength(10)]
    public string LanguageCode { get; set; } = "en";

    /// <summary>
    /// Defaults to "und", the ISO 639 code for an undetermined language, while LanguageCode
    /// defaults to "en".
    /// </summary>
    [Required]
    [MaxLength(10)]
    public string SourceLanguageCode { get; set; } = "und";

    [Required]
    [MaxLength(4000)]
    public string Text { get; set; } = string.Empty;

    public bool IsMachineGenerated { get; set; }
}
