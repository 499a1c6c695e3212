# Renders every page of a PDF with Windows' own PDF renderer (Windows.Data.Pdf) into PNG files
# page-0001.png, page-0002.png, ... in the output folder; the numbers are padded so that an ordinal
# sort keeps the page order. Called by ExposeMedia.cs as:
#   -File ExposePdfRenderer.ps1 -InputFile <pdf> -OutputDirectory <folder>
param([Parameter(Mandatory = $true)][string]$InputFile, [Parameter(Mandatory = $true)][string]$OutputDirectory)
$ErrorActionPreference = 'Stop'
Add-Type -AssemblyName System.Runtime.WindowsRuntime
$methods = [System.WindowsRuntimeSystemExtensions].GetMethods() | Where-Object { $_.Name -eq 'AsTask' -and $_.GetParameters().Count -eq 1 }
$asTaskOperation = $methods | Where-Object { $_.GetParameters()[0].ParameterType.Name -eq 'IAsyncOperation`1' } | Select-Object -First 1
$asTaskAction = $methods | Where-Object { $_.GetParameters()[0].ParameterType.Name -eq 'IAsyncAction' } | Select-Object -First 1
function Await($operation, [Type]$resultType) {
    $task = $asTaskOperation.MakeGenericMethod($resultType).Invoke($null, @($operation))
    $task.Wait() | Out-Null
    $task.Result
}
function AwaitAction($action) { $asTaskAction.Invoke($null, @($action)).Wait() | Out-Null }

[void][Windows.Storage.StorageFile, Windows.Storage, ContentType = WindowsRuntime]
[void][Windows.Data.Pdf.PdfDocument, Windows.Data.Pdf, ContentType = WindowsRuntime]

$file = Await ([Windows.Storage.StorageFile]::GetFileFromPathAsync((Resolve-Path $InputFile).Path)) ([Windows.Storage.StorageFile])
$folder = Await ([Windows.Storage.StorageFolder]::GetFolderFromPathAsync((Resolve-Path $OutputDirectory).Path)) ([Windows.Storage.StorageFolder])
$pdf = Await ([Windows.Data.Pdf.PdfDocument]::LoadFromFileAsync($file)) ([Windows.Data.Pdf.PdfDocument])
for ($index = 0; $index -lt $pdf.PageCount; $index++) {
    $name = 'page-{0:D4}.png' -f ($index + 1)
    $target = Await ($folder.CreateFileAsync($name, [Windows.Storage.CreationCollisionOption]::ReplaceExisting)) ([Windows.Storage.StorageFile])
    $stream = Await ($target.OpenAsync([Windows.Storage.FileAccessMode]::ReadWrite)) ([Windows.Storage.Streams.IRandomAccessStream])
    try { AwaitAction ($pdf.GetPage($index).RenderToStreamAsync($stream)) } finally { $stream.Dispose() }
}
