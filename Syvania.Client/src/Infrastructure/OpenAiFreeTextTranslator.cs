/*
 * Sends free text to a hosted responses API and returns its translations into six fixed languages,
 * plus the source language code the model reports. The key and model are read from environment
 * variables each time they are used. The request asks for strictly schema-shaped JSON, and the
 * first non-blank text part of the reply is parsed as that JSON and mapped into a
 * TranslationBundle. Callers should check IsConfigured first, because TranslateAsync throws when
 * no key is set.
 */
using System;
using System.Collections.Generic;
using System.Net.Http;
using System.Net.Http.Headers;
using System.Text;
using System.Threading;
using System.Threading.Tasks;

namespace Syvania.Client.Infrastructure;

internal sealed class OpenAiFreeTextTranslator
{
    private const string Endpoint = "https://api.openai.com/v1/responses";
    /// <summary>
    /// One client is shared by every call, and each request fails after 45 seconds.
    /// </summary>
    private static readonly HttpClient HttpClient = new() { Timeout = TimeSpan.FromSeconds(45) };

    /// <summary>
    /// The product-specific variable takes precedence over the generic one.
    /// </summary>
    private string ApiKey => Environment.GetEnvironmentVariable("SYVANIA_OPENAI_API_KEY") ?? Environment.GetEnvironmentVariable("OPENAI_API_KEY");
    private string Model => Environment.GetEnvironmentVariable("SYVANIA_TRANSLATION_MODEL") ?? "gpt-5.6-luna";
    public bool IsConfigured => !string.IsNullOrWhiteSpace(ApiKey);

    public async Task<TranslationBundle> TranslateAsync(string sourceText, CancellationToken cancellationToken)
    {
        if (!IsConfigured) throw new InvalidOperationException("Translation provider is not configured.");
        // The schema requires all six keys and forbids extra ones, so the GetProperty calls at the
        // end can expect each key. Arabic for Egypt is spelled ar_EG because anonymous-type member
        // names cannot contain a hyphen.
        var schema = new
        {
            model = Model,
            store = false,
            input = new object[]
            {
                new { role = "system", content = new object[] { new { type = "input_text", text = "You translate internal real-estate business text. Detect the actual source language. Translate faithfully into German (de), English (en), Spanish (es), Russian (ru), Modern Standard Arabic (ar), and Egyptian Arabic (ar-EG). Preserve names, numbers, dates and legal meaning. Do not add explanations. Return only the requested JSON." } } },
                new { role = "user", content = new object[] { new { type = "input_text", text = sourceText } } }
            },
            text = new { format = new { type = "json_schema", name = "free_text_translations", strict = true, schema = new { type = "object", properties = new { source_language_code = new { type = "string" }, translations = new { type = "object", properties = new { de=new{type="string"}, en=new{type="string"}, es=new{type="string"}, ru=new{type="string"}, ar=new{type="string"}, ar_EG=new{type="string"} }, required=new[]{"de","en","es","ru","ar","ar_EG"}, additionalProperties=false } }, required=new[]{"source_language_code","translations"}, additionalProperties=false } } }
        };
        using var request = new HttpRequestMessage(HttpMethod.Post, Endpoint);
        request.Headers.Authorization = new AuthenticationHeaderValue("Bearer", ApiKey);
        request.Content = new StringContent(System.Text.Json.JsonSerializer.Serialize(schema), Encoding.UTF8, "application/json");
        // The body is read before the status check, and a non-success status still throws
        // afterwards.
        using var response = await HttpClient.SendAsync(request, cancellationToken);
        var raw = await response.Content.ReadAsStringAsync(cancellationToken);
        response.EnsureSuccessStatusCode();
        using var outer = System.Text.Json.JsonDocument.Parse(raw);
        string? json = null;
        // Walks each output item's content parts and keeps the first non-blank text; the inner
        // break and the check after it stop both loops.
        if (outer.RootElement.TryGetProperty("output", out var output))
            foreach (var item in output.EnumerateArray())
                if (item.TryGetProperty("content", out var content))
                {
                    foreach (var part in content.EnumerateArray())
                        if (part.TryGetProperty("text", out var text) && !string.IsNullOrWhiteSpace(text.GetString())) { json = text.GetString(); break; }
                    if (!string.IsNullOrWhiteSpace(json)) break;
                }
        if (string.IsNullOrWhiteSpace(json)) throw new InvalidOperationException("Translation response contained no text.");
        // Invalid JSON or a missing key throws here or below, and the exception propagates to the
        // caller.
        using var doc = System.Text.Json.JsonDocument.Parse(json!);
        var root=doc.RootElement; var t=root.GetProperty("translations");
        // A null source code becomes "und" and null translations become empty strings. The ar_EG
        // key is stored as "ar-EG".
        return new TranslationBundle(root.GetProperty("source_language_code").GetString()??"und", new Dictionary<string,string> { ["de"]=t.GetProperty("de").GetString()??"", ["en"]=t.GetProperty("en").GetString()??"", ["es"]=t.GetProperty("es").GetString()??"", ["ru"]=t.GetProperty("ru").GetString()??"", ["ar"]=t.GetProperty("ar").GetString()??"", ["ar-EG"]=t.GetProperty("ar_EG").GetString()??"" });
    }
}
