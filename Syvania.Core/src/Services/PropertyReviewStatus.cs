/*
 * Recognizes properties that were held at import pending confirmation and gives them their own
 * localized label and hint. IsImportReview decides which Blocked properties get this presentation,
 * and Label and Hint provide the wording for them.
 */
using Syvania.Core.Enums;

namespace Syvania.Core.Services;

/// <summary>Presentation helpers for the explicit "not yet confirmed" import status. It must never be treated as a project block.</summary>
public static class PropertyReviewStatus
{
    /// <summary>
    /// Both conditions are required: a Blocked status without the exact note prefix is an ordinary
    /// block. The prefix match is ordinal and case-sensitive, and null notes give false.
    /// </summary>
    public static bool IsImportReview(PropertyStatus status, string? notes) =>
        status == PropertyStatus.Blocked && (notes?.StartsWith("PRÜFBESTAND – für Angebote gesperrt.", StringComparison.Ordinal) ?? false);

    /// <summary>
    /// Exact language-code match; "ar-EG" shares the Arabic text and unlisted codes fall back to
    /// English.
    /// </summary>
    public static string Label(string language) => language switch
    {
        "de" => "Prüfbestand · Freigabe offen",
        "es" => "Pendiente de revisión",
        "ru" => "Ожидает проверки",
        "ar" or "ar-EG" => "مستني مراجعة وإتاحة",
        _ => "Review stock · release pending",
    };

    /// <summary>
    /// Uses the same language fallback as Label, so the label and hint always appear in one
    /// language.
    /// </summary>
    public static string Hint(string language) => language switch
    {
        "de" => "Beim Import für Angebote gesperrt: Die Verfügbarkeit wurde noch nicht bestätigt. Keine Projektsperre. Quellstatus und Hinweise in den Immobiliendetails prüfen; nicht pauschal auf verfügbar setzen.",
        "es" => "Bloqueado al importar: disponibilidad sin confirmar. No es un bloqueo de proyecto. Revisa el estado de origen y las notas; no marques todo como disponible.",
        "ru" => "Заблокировано при импорте: доступность не подтверждена. Это не блокировка проекта. Проверьте исходный статус и примечания; не разблокируйте всё сразу.",
        "ar" or "ar-EG" => "اتقفل للعروض وقت الاستيراد لأن الإتاحة لسه مش مؤكدة. مش حظر مشروع. راجع الحالة الأصلية والملاحظات؛ ما تخليش الكل متاح مرة واحدة.",
        _ => "Held from offers during import: availability has not been confirmed. This is not a project block. Review source status and notes in property details; do not mark everything available.",
    };
}
