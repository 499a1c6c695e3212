/*
 * Keeps one row of text per language for a given entity type, entity id and field name. A blank
 * original deletes every row for that key. Otherwise the text is translated when a translator is
 * configured, or kept as the original only, which is also the fallback when translation throws.
 * Language codes are normalized before comparing. Rows for languages that are gone are removed,
 * the remaining languages are inserted or updated, and everything is saved in one SaveChangesAsync
 * call.
 */
using Microsoft.EntityFrameworkCore;
using Syvania.Core.Entities;
using Syvania.Data.Persistence;

namespace Syvania.Client.Infrastructure;

public sealed record TranslationUpdateResult(bool TranslationsCreated,string SourceLanguageCode);

internal sealed record TranslationBundle(string SourceLanguageCode,IReadOnlyDictionary<string,string> Translations)
{
    /// <summary>
    /// The bundle holds a single entry keyed by the given language, so only the original gets
    /// stored.
    /// </summary>
    public static TranslationBundle OriginalOnly(string language,string text)=>new(language,new Dictionary<string,string>{[language]=text});
}

/// <summary>Persists machine translations as ordinary synchronized business data.</summary>
public static class LocalizedTextService
{
    /// <summary>
    /// These constants supply the entity and field names used as keys for block reasons.
    /// </summary>
    public const string ProjectEntity="RealEstateProject";
    public const string ProjectBlockReasonField=nameof(RealEstateProject.GlobalBlockReason);
    public const string BrokerAccessEntity=nameof(ProjectBrokerAccess);
    public const string BrokerBlockReasonField=nameof(ProjectBrokerAccess.BrokerageBlockReason);
    private static readonly OpenAiFreeTextTranslator Translator=new();

    public static bool IsAutomaticTranslationAvailable=>Translator.IsConfigured;

    public static async Task<TranslationUpdateResult> RefreshAsync(ImmobilienDbContext database,string entityType,Guid entityId,string fieldName,string originalText,string sourceLanguageHint,CancellationToken cancellationToken=default)
    {if(string.IsNullOrWhiteSpace(originalText)){await database.LocalizedTextTranslations.Where(item=>item.EntityType==entityType&&item.EntityId==entityId&&item.FieldName==fieldName).ExecuteDeleteAsync(cancellationToken);return new(false,"und");}

        TranslationBundle bundle;
        try
        {bundle=Translator.IsConfigured
                ? await Translator.TranslateAsync(originalText,cancellationToken)
                : TranslationBundle.OriginalOnly(NormalizeLanguageCode(sourceLanguageHint),originalText);}
        catch
        {bundle=TranslationBundle.OriginalOnly(NormalizeLanguageCode(sourceLanguageHint),originalText);}

        // An unrecognized translator code becomes "und", and the original is stored under that
        // code.
        var sourceLanguage=NormalizeLanguageCode(bundle.SourceLanguageCode);
        var now=DateTime.UtcNow;
        // Keys are normalized, so when two codes map to the same value (for example "en-US" and
        // "en-GB") only the first text is kept.
        var texts=bundle.Translations.Where(item=>!string.IsNullOrWhiteSpace(item.Value)).GroupBy(item=>NormalizeLanguageCode(item.Key),StringComparer.OrdinalIgnoreCase).ToDictionary(group=>group.Key,group=>group.First().Value.Trim(),StringComparer.OrdinalIgnoreCase);
        // The local original is the source of truth even when the optional translator omits its language.
        texts[sourceLanguage]=originalText.Trim();
        var existing=await database.LocalizedTextTranslations.Where(item=>item.EntityType==entityType&&item.EntityId==entityId&&item.FieldName==fieldName).ToListAsync(cancellationToken);
        // ContainsKey ignores case here, so "EN" already stored matches "en" and is not removed.
        foreach(var stale in existing.Where(item=>!texts.ContainsKey(item.LanguageCode)))database.LocalizedTextTranslations.Remove(stale);
        foreach(var (language,text) in texts)
        {var row=existing.FirstOrDefault(candidate=>string.Equals(candidate.LanguageCode,language,StringComparison.OrdinalIgnoreCase));
            // Every language other than the source is flagged as machine generated.
            if(row==null)database.LocalizedTextTranslations.Add(new LocalizedTextTranslation{EntityType=entityType,EntityId=entityId,FieldName=fieldName,LanguageCode=language,SourceLanguageCode=sourceLanguage,Text=text,IsMachineGenerated=!string.Equals(language,sourceLanguage,StringComparison.OrdinalIgnoreCase),CreatedAtUtc=now,UpdatedAtUtc=now});
            else{row.SourceLanguageCode=sourceLanguage;row.Text=text;row.IsMachineGenerated=!string.Equals(language,sourceLanguage,StringComparison.OrdinalIgnoreCase);row.UpdatedAtUtc=now;}}
        await database.SaveChangesAsync(cancellationToken);
        // A configured translator returning English and German gives a count of 2, so the result
        // is true. Without a translator only the source entry exists, so the result is false.
        return new(Translator.IsConfigured&&texts.Count>1,sourceLanguage);
    }

    /// <summary>
    /// For example, "en-GB" maps to "en" and "fr" maps to "und". "ar-EG" stays distinct from "ar".
    /// </summary>
    public static string NormalizeLanguageCode(string code)=>code switch
    {"de" or "de-DE"=>"de","en" or "en-US" or "en-GB"=>"en","es" or "es-ES"=>"es","ru" or "ru-RU"=>"ru","ar-EG"=>"ar-EG","ar"=>"ar",_=>"und"};

    /// <summary>
    /// Codes are normalized first, so "en-US" shows as "English" and any unknown code shows as
    /// "Unbekannt".
    /// </summary>
    public static string LanguageName(string code)=>NormalizeLanguageCode(code) switch
    {"de"=>"Deutsch","en"=>"English","es"=>"Español","ru"=>"Русский","ar-EG"=>"العربية المصرية","ar"=>"العربية",_=>"Unbekannt"};
}
