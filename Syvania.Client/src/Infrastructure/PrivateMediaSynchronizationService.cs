/*
 * Pulls each owned project's private media list from the transport, uploads confirmed local files
 * the remote list lacks, then downloads remote files that have no matching local copy. Per
 * project, the flow is list pages, validate, upload, then per-item download. Permission is
 * rechecked through Authorize before each remote call and each file commit. Each downloaded item
 * gets its own database context and is committed under PrivateInventoryLocalGate.
 */
using System.IO;
using Microsoft.EntityFrameworkCore;
using Syvania.Core.Entities;
using Syvania.Core.Synchronization;
using Syvania.Data.Persistence;
using Syvania.Data.Synchronization;

namespace Syvania.Client.Infrastructure;

public sealed class PrivateMediaSynchronizationService(Func<ImmobilienDbContext> factory, IPrivateMediaTransport transport, Guid company, Func<bool> canRead, Func<bool> canWrite, string? filesRoot = null)
{
 public IProgress<SynchronizationProgress>? Progress { get; init; }
 /// <summary>
 /// Throws when no company is set or the read callback returns false. The callback is re-evaluated
 /// on every call, so a revoked permission stops the run at the next checkpoint.
 /// </summary>
 private void Authorize() { if(company==Guid.Empty||!canRead()) throw new PrivateInventoryException("private_inventory_denied"); }
 /// <summary>
 /// Streams the whole file through SHA-256 and returns 64 lowercase hex characters.
 /// </summary>
 private static async Task<string> Hash(string path,CancellationToken ct){await using var f=File.OpenRead(path);var b=await System.Security.Cryptography.SHA256.HashDataAsync(f,ct);return Convert.ToHexString(b).ToLowerInvariant();}
 public async Task SynchronizeAsync(CancellationToken ct)
 {
  Authorize(); await using var db=factory();var projects=await PrivateInventoryStore.Owned(db,company).AsNoTracking().Select(p=>p.Id).ToArrayAsync(ct);
  foreach(var project in projects)
  {
   // Only projects with a sync state row that has a non-empty Revision and no recorded conflict or
   // error are processed; all others are skipped.
   if(await db.PrivateInventorySyncStates.AsNoTracking().SingleOrDefaultAsync(s=>s.ProjectId==project,ct)is not{Revision.Length:>0,ConflictJson:null,ErrorCode:null})continue;
   var items=new List<PrivateMediaItem>();int offset=0;
   // Pages must hold at most 100 files and advance exactly 100: offsets run 0, 100, 200 until
   // NextOffset is null, which sets offset to -1 and ends the loop. After the page at offset
   // 100000, any further NextOffset throws.
   do{Progress?.Report(new(SynchronizationStage.PrivateMediaList,items.Count,null,SynchronizationProgressUnit.Files));Authorize();var page=await transport.ReadMediaAsync(project,offset,ct);if(page.Files.Count>100||page.NextOffset is not null&&page.NextOffset!=offset+100)throw new PrivateInventoryException("private_inventory_invalid");items.AddRange(page.Files);offset=page.NextOffset??-1;if(offset>100000) throw new PrivateInventoryException("private_inventory_invalid");}while(offset>=0);
   // The list is rejected as a whole if any metadata Id repeats, any file belongs to another
   // project, or any metadata fails validation.
   if(items.Select(f=>f.Metadata.Id).Distinct().Count()!=items.Count||items.Any(f=>f.ProjectId!=project||!PrivateMediaRules.ValidMetadata(f.Metadata))) throw new PrivateInventoryException("private_inventory_invalid");
   if(canWrite()){var files=await db.ProjectMediaFiles.AsNoTracking().Where(f=>f.RealEstateProjectId==project).ToArrayAsync(ct);for(int j=0;j<files.Length;j++){var p=files[j];Progress?.Report(new(SynchronizationStage.PrivateMediaCheck,j,files.Length,SynchronizationProgressUnit.Files));
    // Unconfirmed files are skipped. A confirmed file missing on disk aborts the run as pending
    // instead of being skipped.
    if(!p.IsAssignmentConfirmed)continue;Authorize(); if(!canWrite())throw new PrivateInventoryException("private_inventory_denied");var local=ApplicationPaths.ResolveStoredFilePath(p.StoredFilePath);if(!File.Exists(local))throw new PrivateInventoryException("private_media_pending");
    var m=new PrivateMediaMetadata(p.Id,p.PropertyUnitId,p.Category,p.OriginalFileName,await Hash(local,ct),new FileInfo(local).Length,p.RecognitionSummary,p.CapturedAtUtc,p.IsCoverImage);
    if(!PrivateMediaRules.ValidMetadata(m))throw new PrivateInventoryException("private_media_pending");
    // A remote item with the same content hash (case-insensitive), unit and category counts as
    // already uploaded.
    if(items.Any(r=>r.Metadata.ContentHash.Equals(m.ContentHash,StringComparison.OrdinalIgnoreCase)&&r.Metadata.PropertyUnitId==m.PropertyUnitId&&r.Metadata.Category==m.Category))continue;
    // The upload response must echo the project, hash, unit and category. It is appended to items
    // so the download pass also sees it.
    Progress?.Report(new(SynchronizationStage.PrivateMediaUpload,j,files.Length,SynchronizationProgressUnit.Files));var result=await transport.UploadMediaAsync(project,m,local,ct);if(result.ProjectId!=project||!PrivateMediaRules.ValidMetadata(result.Metadata)||!result.Metadata.ContentHash.Equals(m.ContentHash,StringComparison.OrdinalIgnoreCase)||result.Metadata.PropertyUnitId!=m.PropertyUnitId||result.Metadata.Category!=m.Category)throw new PrivateInventoryException("private_inventory_invalid");items.Add(result);
   }}
   for(int i=0;i<items.Count;i++)
   {
    Progress?.Report(new(SynchronizationStage.PrivateMediaCheck,i,items.Count,SynchronizationProgressUnit.Files));
    // Yields every 20 items only when progress is reported, giving the progress handler a chance
    // to run.
    if(i%20==0&&Progress is not null)await Task.Yield();Authorize();var item=items[i]; var m=item.Metadata;await using var itemDb=factory();
    // An existing row with the same Id must belong to this project, and its hash must match unless
    // it is empty.
    var row=await itemDb.ProjectMediaFiles.SingleOrDefaultAsync(f=>f.Id==m.Id,ct);if(row is not null&&(row.RealEstateProjectId!=project||row.ContentHash.Length>0&&!row.ContentHash.Equals(m.ContentHash,StringComparison.OrdinalIgnoreCase)))throw new PrivateInventoryException("private_inventory_denied");
    // Without an Id match, falls back to a row with the same project, hash, unit and category. The
    // download is skipped only if that row's file exists and rehashes to the expected value.
    var local=row??await itemDb.ProjectMediaFiles.FirstOrDefaultAsync(f=>f.RealEstateProjectId==project&&f.ContentHash==m.ContentHash&&f.PropertyUnitId==m.PropertyUnitId&&f.Category==m.Category,ct);var keep=local is not null&&File.Exists(ApplicationPaths.ResolveStoredFilePath(local.StoredFilePath))&&(await Hash(ApplicationPaths.ResolveStoredFilePath(local.StoredFilePath),ct)).Equals(m.ContentHash,StringComparison.OrdinalIgnoreCase);
    if(keep)continue;
    if(m.PropertyUnitId is not null&&!await itemDb.PropertyUnits.AnyAsync(u=>u.Id==m.PropertyUnitId&&u.RealEstateProjectId==project,ct))throw new PrivateInventoryException("private_inventory_denied");
    // For example, hash "ab12…" with file name "Photo.JPG" is stored as "ab12….jpg". The unique
    // .partial name keeps concurrent writes apart, and CreateNew refuses to overwrite.
    var folder=Path.Combine(filesRoot??ApplicationPaths.FilesFolder,"CompanyPrivate",company.ToString("N"),project.ToString("N"));Directory.CreateDirectory(folder);var path=Path.Combine(folder,m.ContentHash.ToLowerInvariant()+Path.GetExtension(m.OriginalFileName).ToLowerInvariant());var temp=Path.Combine(folder,Guid.NewGuid().ToString("N")+".partial");
    try{Progress?.Report(new(SynchronizationStage.PrivateMediaDownload,i,items.Count,SynchronizationProgressUnit.Files));await using(var output=new FileStream(temp,FileMode.CreateNew,FileAccess.Write,FileShare.None,81920,true))await transport.DownloadMediaAsync(project,m.Id,output,ct);
     if(new FileInfo(temp).Length!=m.FileSizeBytes||!(await Hash(temp,ct)).Equals(m.ContentHash,StringComparison.OrdinalIgnoreCase))throw new PrivateInventoryException("private_media_pending");
     // Ownership is rechecked inside the gate, after the move, so the row is saved only for a
     // project the company still owns.
     Authorize();File.Move(temp,path,true);using var gate=await PrivateInventoryLocalGate.EnterAsync(ct);if(!await PrivateInventoryStore.Owned(itemDb,company).AnyAsync(p=>p.Id==project,ct))throw new PrivateInventoryException("private_inventory_denied");
     // For an existing row, only the stored path is updated. Continue still runs the finally,
     // which finds the moved temp file gone.
     var f=local??new ProjectMediaFile{Id=m.Id,RealEstateProjectId=project};if(local is null)itemDb.ProjectMediaFiles.Add(f);if(local is not null){f.StoredFilePath=path;await itemDb.SaveChangesAsync(ct);continue;}
     // New rows are created as confirmed assignments, with the remote description stored as the
     // recognition summary.
     f.PropertyUnitId=m.PropertyUnitId;f.Category=m.Category;f.OriginalFileName=m.OriginalFileName;f.ContentHash=m.ContentHash;f.FileSizeBytes=m.FileSizeBytes;f.StoredFilePath=path;f.ContentType=PrivateMediaRules.ContentType(m.OriginalFileName);f.RecognitionSummary=m.Description;f.CapturedAtUtc=m.CapturedAtUtc;f.IsCoverImage=m.IsCoverImage;f.IsAssignmentConfirmed=true;await itemDb.SaveChangesAsync(ct);
    }finally{if(File.Exists(temp))File.Delete(temp);}
   }
   Progress?.Report(new(SynchronizationStage.PrivateMediaCheck,items.Count,items.Count,SynchronizationProgressUnit.Files));
  }
 }
}
