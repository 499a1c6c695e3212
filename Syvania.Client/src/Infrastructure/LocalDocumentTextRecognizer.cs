/*
 * Gets text from a local PDF or image file: PDFs first use the embedded text of their first five
 * pages, and image extensions go straight to OCR. Any other extension returns an empty string. OCR
 * runs a PowerShell script found beside the executable and decodes its standard output from base64
 * as UTF-8. A missing PowerShell or script, a nonzero exit code, empty output or invalid base64
 * each yield an empty string.
 */
using System.Diagnostics;
using System.IO;
using System.Text;
using UglyToad.PdfPig;

namespace Syvania.Client.Infrastructure;

/// <summary>
/// Recognizes script-based source documents on the workstation without transferring their text
/// or contents to any external service.
/// </summary>
public static class LocalDocumentTextRecognizer
{
    /// <summary>
    /// Extensions are compared after lowercasing, so ".PNG" matches too.
    /// </summary>
    private static readonly string[] ImageExtensions = [".jpg",".jpeg",".png",".bmp",".tif",".tiff"];

    public static async Task<string> RecognizeAsync(string filePath,CancellationToken cancellationToken=default)
    {var extension=Path.GetExtension(filePath).ToLowerInvariant();
        if(extension==".pdf")
        {var embeddedText=await Task.Run(() => ExtractPdfText(filePath),cancellationToken);
            // Fewer than 40 letters or digits marks the PDF as a scan, so the PDF path itself is
            // handed to OCR. A PDF with no text layer counts 0 and always takes that route.
            return embeddedText.Count(char.IsLetterOrDigit)>=40?embeddedText:await RecognizeImageWithWindowsAsync(filePath,cancellationToken);}

        return ImageExtensions.Contains(extension)?await RecognizeImageWithWindowsAsync(filePath,cancellationToken):string.Empty;
    }

    private static string ExtractPdfText(string filePath)
    {using var document=PdfDocument.Open(filePath);
        var text=new StringBuilder();
        // Only the first five pages are read, which keeps extraction bounded on long files.
        foreach(var page in document.GetPages().Take(5))text.AppendLine(page.Text);
        return text.ToString();}

    // PowerShell is available locally on every supported Windows installation, so image OCR remains
    // offline while avoiding a native dependency that complicates self-contained sideloading.
    private static async Task<string> RecognizeImageWithWindowsAsync(string filePath,CancellationToken cancellationToken)
    {var powershell=Path.Combine(Environment.GetFolderPath(Environment.SpecialFolder.Windows),"System32","WindowsPowerShell","v1.0","powershell.exe");
        if(!File.Exists(powershell))return string.Empty;
        var script=Path.Combine(AppContext.BaseDirectory,"LocalDocumentTextRecognizer.ps1");
        if(!File.Exists(script))return string.Empty;
        var startInfo=new ProcessStartInfo{FileName=powershell,UseShellExecute=false,CreateNoWindow=true,RedirectStandardOutput=true,RedirectStandardError=true};
        // ArgumentList quotes each argument separately, so a file path containing spaces reaches
        // the script as a single value.
        startInfo.ArgumentList.Add("-NoLogo");startInfo.ArgumentList.Add("-NoProfile");startInfo.ArgumentList.Add("-NonInteractive");startInfo.ArgumentList.Add("-ExecutionPolicy");startInfo.ArgumentList.Add("Bypass");startInfo.ArgumentList.Add("-File");startInfo.ArgumentList.Add(script);startInfo.ArgumentList.Add("-InputFile");startInfo.ArgumentList.Add(filePath);
        using var process=new Process{StartInfo=startInfo};
        process.Start();
        // Both streams are drained before waiting for exit, so a full output pipe cannot stall the
        // child process.
        var outputTask=process.StandardOutput.ReadToEndAsync(cancellationToken);var errorTask=process.StandardError.ReadToEndAsync(cancellationToken);
        await process.WaitForExitAsync(cancellationToken);
        var output=(await outputTask).Trim();await errorTask;
        if(process.ExitCode!=0||string.IsNullOrWhiteSpace(output))return string.Empty;
        // The script is expected to print base64. Any other output makes decoding throw
        // FormatException and is treated as no text.
        try{return Encoding.UTF8.GetString(Convert.FromBase64String(output));}catch(FormatException){return string.Empty;}
    }
}
