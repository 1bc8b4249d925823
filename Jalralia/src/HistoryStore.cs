/*
 * Keeps a local history of image captures on disk, one folder per capture under the data path's
 * History folder, holding entry.json plus one PNG thumbnail and one project file named by the
 * current revision GUID. Add and Update both go through Write, which saves the new revision files
 * before atomically replacing entry.json, so readers see either the old or the new revision.
 * Delete first renames a folder to a ".deleted-" tombstone, and the constructor, CleanupTombstones
 * and Clear retry tombstones left behind. Every public method takes the same lock, and Add runs
 * Prune after each new capture.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Text.Json;
using System.Windows.Media.Imaging;
using System.Windows.Media;

namespace Jalralia;

public sealed class HistoryStore { // only app-owned local captures
    private readonly Store store; private readonly string folder;
    /// <summary>
    /// Enabled is read from settings on every call, so a change takes effect at once; when false,
    /// Add returns an empty string and Update and Prune do nothing, while Load, List, Delete and
    /// Clear still work. The lock is re-entrant, which lets Add call Prune and lets Prune and Clear
    /// call List and Delete while already holding it.
    /// </summary>
    public bool Enabled=>store.Settings.HistoryEnabled; private readonly object gate=new();
    /// <summary>
    /// Contents of entry.json; Revision is the GUID naming the current .png and .jalralia files in
    /// the same folder.
    /// </summary>
    private sealed class EntryData{public string Title {get;set;}="Capture"; public string Revision {get;set;}=""; public DateTime Created {get;set;} public int Width {get;set;} public int Height {get;set;}}
    public HistoryStore(Store store){ // startup; later failures happen after a user action
        this.store=store;folder=Path.Combine(store.DataPath,"History");
        // Tombstones left by an interrupted delete are removed here; IO and access errors are
        // swallowed so construction still succeeds.
        try{CleanupTombstones(true);}catch(Exception error) when(error is IOException or UnauthorizedAccessException){}
    }
    /// <summary>
    /// Accepts only the 32-hex-digit "N" form of a non-empty GUID, so an id can contain no
    /// separators or dots, and tombstone names starting with ".deleted-" are not taken for entries.
    /// </summary>
    private static bool SafeId(string? id)=>id is not null&&Guid.TryParseExact(id,"N",out var parsed)&&parsed!=Guid.Empty;
    /// <summary>
    /// A path that does not exist passes, so the check can run before a folder is created; other
    /// attribute errors propagate.
    /// </summary>
    private static void NoLink(string path){try{if((File.GetAttributes(path)&FileAttributes.ReparsePoint)!=0)throw new IOException("History cannot use linked files or folders.");}catch(FileNotFoundException){}catch(DirectoryNotFoundException){}}
    /// <summary>
    /// The data path, the History folder and the entry folder are each checked for reparse points
    /// before the path is returned.
    /// </summary>
    private string EntryFolder(string id){if(!SafeId(id))throw new ArgumentException("Invalid history identifier.",nameof(id));NoLink(store.DataPath);NoLink(folder);var path=Path.Combine(folder,id);NoLink(path);return path;}
    private EntryData Read(string id){
        var p=Path.Combine(EntryFolder(id),"entry.json");NoLink(p);
        // An entry.json larger than 8192 bytes is rejected before it is read.
        if(new FileInfo(p).Length>8192)throw new InvalidDataException("Invalid history metadata.");
        var data=JsonSerializer.Deserialize<EntryData>(File.ReadAllBytes(p))??throw new InvalidDataException("Invalid history metadata.");
        // Titles of up to 200 characters pass, matching the truncation in Add; a Created value
        // left at its default fails.
        if(!SafeId(data.Revision)||data.Title is not {Length:<=200}||data.Created==default)throw new InvalidDataException("Invalid history metadata.");
        Images.Check(data.Width,data.Height);return data;
    }
    private string RevisionPath(string id,string revision,string extension){if(!SafeId(revision))throw new InvalidDataException("Invalid history revision.");var p=Path.Combine(EntryFolder(id),revision+extension);NoLink(p);return p;}
    public string Add(BitmapSource image,string title="Capture"){lock(gate){ // keep project + PNG revisions together
        if(!Enabled)return "";
        Images.Check(image.PixelWidth,image.PixelHeight);
        var id=Guid.NewGuid().ToString("N");var directory=EntryFolder(id);Directory.CreateDirectory(directory);
        // Blank titles become "Capture"; longer ones are cut, so a 250-character title keeps its
        // first 200.
        var entry=new EntryData{Title=string.IsNullOrWhiteSpace(title)?"Capture":title[..Math.Min(title.Length,200)],Created=DateTime.UtcNow};
        try{Write(id,entry,new Snapshot(image,[]),image);}
        catch{if(Directory.Exists(directory))Directory.Delete(directory,true);throw;}
        // Pruning errors are ignored so the saved capture still returns its id.
        try{Prune();}catch(Exception){}
        return id;
    }}
    /// <summary>
    /// Read validates the existing entry and supplies the title and creation time the new revision
    /// keeps.
    /// </summary>
    public void Update(string id,Snapshot snapshot,BitmapSource thumbnail){lock(gate){if(!Enabled)return;Write(id,Read(id),snapshot,thumbnail);}}
    private void Write(string id,EntryData entry,Snapshot snapshot,BitmapSource thumbnail){
        // A fresh revision GUID per write means new files never overwrite the ones entry.json
        // currently names.
        var revision=Guid.NewGuid().ToString("N");string project=RevisionPath(id,revision,".jalralia"),png=RevisionPath(id,revision,".png");bool done=false;
        try{
            ProjectFiles.Save(project,snapshot);WriteThumbnail(png,thumbnail);
            var next=new EntryData{Title=entry.Title,Created=entry.Created,Width=snapshot.Image.PixelWidth,Height=snapshot.Image.PixelHeight,Revision=revision};
            var bytes=JsonSerializer.SerializeToUtf8Bytes(next);
            // Replacing entry.json is the commit point; until it succeeds done stays false and the
            // finally block removes the partial project and PNG.
            ProjectFiles.AtomicFile(Path.Combine(EntryFolder(id),"entry.json"),stream=>stream.Write(bytes));done=true;
        }finally{ if(!done){if(File.Exists(project))File.Delete(project);if(File.Exists(png))File.Delete(png);} }
        // Only older revision files named by a GUID with a .png or .jalralia extension are
        // removed; a failed delete is skipped and retried on the next write, since entry.json
        // already names the new revision.
        foreach(var file in Directory.EnumerateFiles(EntryFolder(id)))if(Path.GetFileName(file)!="entry.json"&&Path.GetFileNameWithoutExtension(file)!=revision&&SafeId(Path.GetFileNameWithoutExtension(file))&&new[]{".png",".jalralia"}.Contains(Path.GetExtension(file)))try{NoLink(file);File.Delete(file);}catch(IOException){}
    }
    private static void WriteThumbnail(string path,BitmapSource image){
        Images.Check(image.PixelWidth,image.PixelHeight);
        // Fits within 320 by 200 without enlarging: a 1920 by 1080 image gets min(0.1667, 0.185) =
        // 0.1667, giving 320 by 180, while a 100 by 100 image keeps scale 1.
        var scale=Math.Min(1.0,Math.Min(320.0/image.PixelWidth,200.0/image.PixelHeight));
        var resized=new TransformedBitmap(image,new ScaleTransform(scale,scale));resized.Freeze();
        ProjectFiles.AtomicFile(path,stream=>{var e=new PngBitmapEncoder();e.Frames.Add(BitmapFrame.Create(resized));e.Save(stream);});
    }
    public Snapshot Load(string id){lock(gate){var data=Read(id);return ProjectFiles.Load(RevisionPath(id,data.Revision,".jalralia"));}}
    public IReadOnlyList<HistoryEntry> List(){lock(gate){NoLink(store.DataPath);NoLink(folder);if(!Directory.Exists(folder))return Array.Empty<HistoryEntry>();
        var items=new List<HistoryEntry>();
        // Folders with invalid metadata, links, or a missing PNG or project file are skipped
        // rather than failing the whole list.
        foreach(var d in Directory.EnumerateDirectories(folder)){var id=Path.GetFileName(d);if(SafeId(id))try{var data=Read(id);var png=RevisionPath(id,data.Revision,".png");if(File.Exists(png)&&File.Exists(RevisionPath(id,data.Revision,".jalralia")))items.Add(new HistoryEntry{Id=id,Title=data.Title,Created=data.Created,Width=data.Width,Height=data.Height,ThumbnailPath=png});}catch(Exception error) when(error is IOException or InvalidDataException or UnauthorizedAccessException or JsonException or InvalidOperationException){}}
        // Newest first, which Prune relies on when counting against the limit.
        return items.OrderByDescending(e=>e.Created).ToArray();
    }}
    /// <summary>
    /// The temp name check strips the 10-character ".jalralia-" prefix and the 4-character ".tmp"
    /// suffix and requires a GUID in between.
    /// </summary>
    private static bool OwnedFilename(string name)=>name=="entry.json"||(name.StartsWith(".jalralia-",StringComparison.Ordinal)&&name.EndsWith(".tmp",StringComparison.Ordinal)&&SafeId(name[10..^4]))||(SafeId(Path.GetFileNameWithoutExtension(name))&&new[]{".png",".jalralia"}.Contains(Path.GetExtension(name)));
    /// <summary>
    /// Throws before returning if the folder holds a subfolder, a link or any name OwnedFilename
    /// rejects, so callers delete nothing unless every entry belongs to the store.
    /// </summary>
    private static string[] OwnedFiles(string directory){ // refuse accidental foreign data or links
        NoLink(directory);string[] files=Directory.EnumerateFileSystemEntries(directory).ToArray();
        foreach(var path in files)if((File.GetAttributes(path)&(FileAttributes.Directory|FileAttributes.ReparsePoint))!=0||!OwnedFilename(Path.GetFileName(path)))throw new IOException("Unexpected file, folder or link inside a history entry.");
        return files;
    }
    /// <summary>
    /// Files go first and the folder is removed non-recursively, so anything created in between
    /// makes the folder delete fail instead of being removed.
    /// </summary>
    private static void RemoveOwnedDirectory(string directory){foreach(var path in OwnedFiles(directory))File.Delete(path);Directory.Delete(directory,false);}
    private void CleanupTombstones(bool ignoreErrors){ // deferred deletion after restart/failure
        NoLink(store.DataPath);NoLink(folder);if(!Directory.Exists(folder))return;Exception? failure=null;
        // Only folders named ".deleted-" plus a GUID are touched; name[9..] drops the 9-character
        // prefix. Every tombstone is attempted and only the first error is kept.
        foreach(var directory in Directory.EnumerateDirectories(folder).ToArray()){var name=Path.GetFileName(directory);if(name.StartsWith(".deleted-",StringComparison.Ordinal)&&SafeId(name[9..]))try{RemoveOwnedDirectory(directory);}catch(Exception error) when(error is IOException or UnauthorizedAccessException){failure??=error;}}
        // With ignoreErrors false, as Clear passes it, that first failure is raised wrapped in one
        // IOException.
        if(!ignoreErrors&&failure is not null)throw new IOException("Some deleted captures could not be removed. Close apps using the files and try Clear history again.",failure);
    }
    public void Delete(string id){lock(gate){
        var folderPath=EntryFolder(id);if(!Directory.Exists(folderPath))return;
        OwnedFiles(folderPath); // validate even if metadata is already absent
        // Renaming hides the entry from List at once, since the tombstone name fails SafeId.
        var tombstone=Path.Combine(folder,".deleted-"+Guid.NewGuid().ToString("N"));
        Directory.Move(folderPath,tombstone);
        try{RemoveOwnedDirectory(tombstone);}
        catch(Exception error) when(error is IOException or UnauthorizedAccessException){ // restore incomplete deletion
            // The folder is moved back only if nothing has since taken its original name;
            // otherwise the original error is rethrown and the tombstone stays for later cleanup.
            try{if(Directory.Exists(tombstone)&&!Directory.Exists(folderPath)&&!File.Exists(folderPath))Directory.Move(tombstone,folderPath);}
            catch(Exception rollback) when(rollback is IOException or UnauthorizedAccessException)
            {throw new IOException("Capture deletion could not finish or be restored. Clear history will retry its remaining files.",new AggregateException(error,rollback));}
            throw;
        }
    }}
    public void Clear(){lock(gate){NoLink(store.DataPath);NoLink(folder);if(!Directory.Exists(folder))return;Exception? failure=null;
        // Every entry is attempted even after a failure, keeping only the first error.
        foreach(var directory in Directory.EnumerateDirectories(folder).ToArray()){var id=Path.GetFileName(directory);if(SafeId(id))try{Delete(id);}catch(Exception error) when(error is IOException or UnauthorizedAccessException)
        {failure??= error;}}
        // Retries tombstones from earlier failed deletes, including any this loop just left.
        try{CleanupTombstones(false);}catch(IOException error){failure??=error;}
        if(failure is not null)throw new IOException("Some history files could not be removed. Close apps using them and try Clear history again.",failure);}}
    /// <summary>
    /// The limit is clamped to 10..1000 and the age to 1..365 days, so a limit setting of 5 still
    /// keeps 10 entries.
    /// </summary>
    public void Prune(){lock(gate){if(!Enabled)return;var limit=Math.Clamp(store.Settings.HistoryLimit,10,1000);var cutoff=DateTime.UtcNow.AddDays(-Math.Clamp(store.Settings.HistoryDays,1,365));
        // With List newest first, indexes at or past the limit are the oldest extras: with a limit
        // of 10 and 12 entries, indexes 10 and 11 go, along with any entry older than the cutoff.
        // A failed Delete stops pruning and propagates.
        foreach(var old in List().Select((entry,index)=>(entry,index)).Where(pair=>pair.index>=limit||pair.entry.Created.ToUniversalTime()<cutoff))Delete(old.entry.Id);}}
}
