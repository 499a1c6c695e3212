/*
 * Validates media metadata and uploaded bytes. ValidMetadata accepts an item only if every field
 * is within limits and its extension maps through ContentType. Signature checks leading bytes
 * against the same extension list.
 */
using Syvania.Core.Enums;

namespace Syvania.Core.Synchronization;
public sealed record PrivateMediaMetadata(Guid Id,Guid? PropertyUnitId,ProjectMediaCategory Category,string OriginalFileName,string ContentHash,long FileSizeBytes,string Description="",DateTime? CapturedAtUtc=null,bool IsCoverImage=false);
public sealed record PrivateMediaItem(Guid ProjectId,PrivateMediaMetadata Metadata,string ContentType);
public sealed record PrivateMediaPage(IReadOnlyList<PrivateMediaItem> Files,int? NextOffset);
/// <summary>
/// The limit is 256 MiB, or 268,435,456 bytes; sizes above it, or of zero or less, fail validation.
/// </summary>
public static class PrivateMediaRules { public const long MaximumBytes=256*1024*1024;
 /// <summary>
 /// Null name, description or hash fails its pattern. PropertyUnitId may be null, except for
 /// UnitPhoto, but never Guid.Empty. Newline, carriage return and tab are the only control
 /// characters allowed in descriptions. The hash must be exactly 64 hex digits.
 /// </summary>
 public static bool ValidMetadata(PrivateMediaMetadata?m){if(m is null||m.Id==Guid.Empty||m.PropertyUnitId==Guid.Empty&&m.PropertyUnitId is not null||!Enum.IsDefined(m.Category)||(m.Category==ProjectMediaCategory.UnitPhoto&&m.PropertyUnitId is null)||m.OriginalFileName is not {Length:>0 and <=260} N||N.Any(static c=>char.IsControl(c)||"\\/:*?\"<>|".Contains(c))||m.Description is not {Length:<=1500} D||D.Any(static c=>char.IsControl(c)&&c!='\n'&&c!='\r'&&c!='\t')||m.ContentHash is not {Length:64} H||!H.All(Uri.IsHexDigit)||m.FileSizeBytes is <=0||m.FileSizeBytes>MaximumBytes)return false;return ContentType(m.OriginalFileName)is not null;}
  /// <summary>
  /// Case-insensitive, so "Plan.PDF" gives "application/pdf"; unknown extensions give null.
  /// </summary>
  public static string? ContentType(string name)=>Path.GetExtension(name).ToLowerInvariant() switch{".jpg" or ".jpeg"=>"image/jpeg",".png"=>"image/png",".pdf"=>"application/pdf",".mp4"=>"video/mp4",".xlsx"=>"application/vnd.openxmlformats-officedocument.spreadsheetml.sheet",_=>null};
  /// <summary>
  /// For mp4, the marker sits at bytes 4–7. Too few bytes or an unknown extension yields false.
  /// </summary>
  public static bool Signature(string name,ReadOnlySpan<byte> b)=>Path.GetExtension(name).ToLowerInvariant() switch{".jpg" or ".jpeg"=>b.Length>=3&&b[0]==0xff&&b[1]==0xd8&&b[2]==0xff,".png"=>b.StartsWith<byte>([137,80,78,71,13,10,26,10]),".pdf"=>b.StartsWith("%PDF-"u8),".mp4"=>b.Length>=12&&b.Slice(4,4).SequenceEqual("ftyp"u8),".xlsx"=>b.StartsWith<byte>([0x50,0x4b,0x03,0x04]),_=>false};
}
