/*
 * Turns a mission file, a content folder or a ZIP archive into ImportedContentPackage drafts for
 * the repository. Every successful return goes through Folder. Missions and Zip first copy or
 * extract their input into a fresh random folder under the staging directory before calling it.
 * Folder inventories the tree and adds a path prefix so Plan can see the surrounding folders. Plan
 * groups files into packages with ids and next versions; Folder then hashes each file, checks that
 * the tree did not change meanwhile, and gives all packages one shared pack. File-system pins stay
 * open until each using block ends.
 */
using System;using System.Collections.Generic;using System.IO;using System.IO.Compression;using System.Linq;using System.Security.Cryptography;using System.Text;using System.Threading;using GALREDOR.Core;using GALREDOR.Protocol;
namespace GALREDOR.Infrastructure;
public static class PublisherContentImport
{
    const long MaxBytes = long.MaxValue;
    /// <summary>
    /// Upper limit on counted files, shared by the ZIP scan and the folder inventory.
    /// </summary>
    static int MaxFiles=>ContentCapacity.MaximumFiles;
    /// <summary>
    /// Upper limit on archive entries or inventoried folder entries, counting directories as well
    /// as files.
    /// </summary>
    static int MaxEntries=>ContentCapacity.MaximumEntries;
    /// <summary>
    /// Picks the import route from the source: a directory or a ZIP is passed on unchanged, and a
    /// single .miz file is copied into its own staging folder. Any other extension is rejected.
    /// </summary>
    public static IReadOnlyList<ImportedContentPackage> Missions(string source, string staging, RepositoryView repository, IReadOnlyDictionary<string,PublicKey> keys, CancellationToken ct)
    {
        // A directory goes to Folder with no mission name, so Folder treats the directory itself
        // as the mission folder.
        if(Directory.Exists(source))return Folder(source,"Mission",repository,keys,ct,null);
        if(string.Equals(Path.GetExtension(source),".zip",StringComparison.OrdinalIgnoreCase))return Zip(source,staging,"Mission",repository,keys,ct);
        if(!string.Equals(Path.GetExtension(source),".miz",StringComparison.OrdinalIgnoreCase))throw Invalid("Bitte .miz-Dateien, Missionsordner oder ZIP-Dateien auswählen.");
        // The mission name is the file name without its extension and is later passed to Folder as
        // missionName. The normalized file name is the copy's name inside the staging folder.
        var name=Path.GetFileNameWithoutExtension(source);var file=ContentPath.Normalize(Path.GetFileName(source));
        // A random id gives each import its own subfolder, so the CreateNew open below cannot meet
        // an earlier copy.
        var imported=Path.Combine(Path.GetFullPath(staging),Wire.RandomId());
        using(NativeFiles.PinAncestors(Path.GetDirectoryName(Path.GetFullPath(source)),true))using(var input=ReadOnlyFilePin.Open(source))
        using(NativeFiles.PinOrCreateAncestors(imported))
        {
            // The copy must leave at least 64 MiB free. For example, 100 MiB available with a 50
            // MiB file leaves 50 MiB, which is too little.
            if(new DriveInfo(Path.GetPathRoot(imported)!).AvailableFreeSpace-input.Length<64L*1024*1024)throw Invalid("Zu wenig Speicher für die Missionsvorbereitung.");
            using(var output=new FileStream(SafePaths.Resolve(imported,file),FileMode.CreateNew,FileAccess.Write,FileShare.None))
            {
                var buffer=new byte[64*1024];int n;
                while((n=input.Read(buffer,0,buffer.Length))!=0){ct.ThrowIfCancellationRequested();output.Write(buffer,0,n);}
                output.Flush(true);
            }
            // Passing the mission name makes Folder skip the mission-folder prefix, and Plan
            // derives the mission id from this name.
            return Folder(imported,"Mission",repository,keys,ct,name);
        }
    }
    /// <summary>
    /// Builds package drafts from a folder on disk and fills in each file's size and SHA-256. The
    /// mode must be one that Plan accepts. staging is required only when a tanker livery needs a
    /// generated description.
    /// </summary>
    public static IReadOnlyList<ImportedContentPackage> Folder(string source,string mode,RepositoryView repository,IReadOnlyDictionary<string,PublicKey> keys,CancellationToken ct,string? missionName=null,string? staging=null)
    {
        // Trimming the separator matters because Inventory cuts relative paths at source.Length+1.
        source=Path.GetFullPath(source).TrimEnd(Path.DirectorySeparatorChar);
        // The pins taken during the inventory stay held until all packages have been hashed and
        // re-checked.
        using(var pins=new OverlayPins())
        {
            var paths=Inventory(source,pins,ct);
            var root=new DirectoryInfo(source);
            // A Mission import without a name means the folder itself was chosen, so its name
            // becomes the path prefix and the Plan mission name.
            var missionFolder=mode=="Mission"&&missionName==null;
            // True when the folder sits at Liveries/<aircraft>/<livery>. The prefix then rebuilds
            // that path so Plan sees a complete livery layout.
            var liveryPackage=(mode=="SavedGames"||mode=="Livery")&&root.Parent!=null&&root.Parent.Parent!=null&&root.Parent.Parent.Name.Equals("Liveries",StringComparison.OrdinalIgnoreCase);
            var contentAnchor=!liveryPackage&&ContentSourceLayout.IsContentAnchor(root.Name);
            var prefix=missionFolder?root.Name:liveryPackage?"Liveries/"+root.Parent!.Name+"/"+root.Name:contentAnchor?root.Name:"";
            var relative=prefix.Length==0?paths:paths.Select(p=>prefix+"/"+p);
            var packages=PublisherContentImport.Plan(relative,mode,repository,keys,missionName??root.Name);
            if(packages.Any(p=>p.NeedsTankerDescription)&&string.IsNullOrEmpty(staging))throw Invalid("Für die beiden Tanker-Liveries wird ein eigener Vorbereitungsordner benötigt.");
            foreach(var package in packages)
            {
                package.Source=missionFolder?root.Parent!.FullName:liveryPackage||package.Source.Length==0?source:SafePaths.Resolve(contentAnchor?root.Parent!.FullName:source,package.Source);
                long bytes=0;
                // A tanker livery route holds a single file. It is replaced by a prepared folder
                // whose texture is renamed, and a description.lua is added, before hashing.
                if(package.NeedsTankerDescription)
                {
                    package.Source=TankerLiveryImport.Prepare(package.Source,package.Manifest.Files.Single().Path,staging!,ct);
                    package.Manifest.Files.Single().Path="kc_135_elements.dds";
                    package.Manifest.Files.Add(new ManifestFile{Path="description.lua"});
                    package.NeedsTankerDescription=false;
                }
                foreach(var file in package.Manifest.Files)
                {
                    ct.ThrowIfCancellationRequested();
                    using var input=ReadOnlyFilePin.Open(SafePaths.Resolve(package.Source,file.Path));
                    // Size, Sha256 and Blob replace the placeholder values Plan wrote. The checked
                    // sum throws on overflow.
                    bytes=checked(bytes+input.Length);file.Size=input.Length;file.Sha256=file.Blob=Hash(input,ct);
                }
                AdministrationRules.Manifest(package.Manifest);
            }
            using(var verify=new OverlayPins())
                if(!paths.SequenceEqual(Inventory(source,verify,ct),StringComparer.Ordinal))throw Invalid("Die Paketstruktur wurde während der Vorbereitung geändert.");
            AssignPack(packages,missionName??new DirectoryInfo(source).Name,repository,keys);
            // Only the Livery and Mod modes stamp the mode as the pack kind and apply the import
            // boundary check.
            if(mode=="Livery"||mode=="Mod")
            {
                foreach(var package in packages)package.Manifest.Pack!.Kind=mode;
                ContentImportBoundary.Require(packages.Select(p=>p.Manifest),mode);
            }
            return packages;
        }
    }
    /// <summary>
    /// Validates a ZIP's entries before extracting anything, runs Plan once as a dry check, then
    /// extracts the files into a random staging folder and imports that folder through Folder.
    /// </summary>
    public static IReadOnlyList<ImportedContentPackage> Zip(string archive,string staging,string mode,RepositoryView repository,IReadOnlyDictionary<string,PublicKey> keys,CancellationToken ct)
    {
        if(!string.Equals(Path.GetExtension(archive),".zip",StringComparison.OrdinalIgnoreCase))throw Invalid("Bitte ein ZIP oder einen Paketordner auswählen.");
        using(NativeFiles.PinAncestors(Path.GetDirectoryName(Path.GetFullPath(archive)),true))using(var input=ReadOnlyFilePin.Open(archive))
        using(var zip=new ZipArchive(input,ZipArchiveMode.Read))
        {
            if(zip.Entries.Count>MaxEntries)throw Invalid("Zu viele Archiveinträge.");
            // Entry keys are case-insensitive, so names differing only in case count as duplicates
            // on both Windows and in the catalog.
            var entries=new Dictionary<string,ZipArchiveEntry>(StringComparer.OrdinalIgnoreCase);
            var directories=new HashSet<string>(StringComparer.OrdinalIgnoreCase);
            long bytes=0;
            foreach(var e in zip.Entries)
            {
                ct.ThrowIfCancellationRequested();
                var directory=e.FullName.EndsWith('/');
                var path=e.FullName.TrimEnd('/');
                // Each path, whether file or directory, must be non-empty, use forward slashes,
                // already be in normalized form and be at most 32 segments deep. The directories
                // set holds every path, so a repeated name fails here.
                if(path.Length==0||path.Contains("\\")||ContentPath.Normalize(path)!=path||path.Split('/').Length > 32||!directories.Add(path))throw Invalid("Ungültige oder doppelte ZIP-Pfade.");
                // Takes the Unix file-type bits from the high 16 bits of the external attributes:
                // 0 means no Unix info, 0x8000 a regular file and 0x4000 a directory.
                var mode2=((uint)e.ExternalAttributes >> 16) & 0xF000;
                var posix=mode2==0||mode2==0x8000||(mode2==0x4000&&directory);
                // Rejects entries with the Windows reparse-point attribute (0x400), a Unix
                // directory type on a file entry, directory entries with data, and any other Unix
                // type such as a symlink.
                if((e.ExternalAttributes&0x400)!=0||(mode2==0x4000&&!directory)||(directory&&e.Length!=0)||!posix)throw Invalid("Verknüpfungen und Spezialdateien sind nicht zulässig.");
                // The ratio check applies only to files over 1 MiB. For example, a 2 MiB file
                // compressed to 1 KiB has a ratio of 2048, which exceeds 1000 and is rejected.
                if(!directory){bytes=checked(bytes+e.Length);if(entries.Count>=MaxFiles||bytes>MaxBytes||e.Length>1048576&&e.Length/Math.Max(1,e.CompressedLength)>1000)throw Invalid("Das ZIP benötigt zu viele Ressourcen oder enthält eine unsichere Kompressionsrate.");entries.Add(path,e);}
            }
            // For every path, including file paths, checks that no proper prefix is a file. For
            // example, a file "a" plus an entry "a/b" fails because "a" cannot also be a folder.
            foreach(var d in directories)
            {
                var part=d.Split('/');int i=1;
                while(i<part.Length&&!entries.ContainsKey(string.Join("/",part.Take(i))))i++;
                if(i<part.Length)throw Invalid("Datei und Ordner kollidieren im ZIP.");
            }
            // Plan runs here only to fail before extraction; its result is discarded, and Folder
            // plans again on the extracted tree.
            PublisherContentImport.Plan(entries.Keys.OrderBy(p=>p,StringComparer.Ordinal).ToArray(),mode,repository,keys,Path.GetFileNameWithoutExtension(archive));
            staging=Path.GetFullPath(staging);
            using var _=NativeFiles.PinOrCreateAncestors(staging);
            // Requires room for the declared uncompressed total plus 64 MiB.
            if(new DriveInfo(Path.GetPathRoot(staging)!).AvailableFreeSpace-64L*1024*1024<bytes)throw Invalid("Zu wenig Speicher für die ZIP-Vorbereitung.");
            var extract=SafePaths.Resolve(staging,Wire.RandomId());
            if(Directory.Exists(extract)||File.Exists(extract))throw new IOException("Import stage collision");
            using var destinationPin=NativeFiles.PinOrCreateAncestors(extract);
            foreach(var e in entries)
            {
                // Only file entries are extracted. Directories exist only as parents created for
                // those files.
                ct.ThrowIfCancellationRequested();var target=SafePaths.Resolve(extract,e.Key);
                using var parentPin=NativeFiles.PinOrCreateAncestors(Path.GetDirectoryName(target));
                using var input2=e.Value.Open();using var output=new FileStream(target,FileMode.CreateNew,FileAccess.Write,FileShare.None);
                var buffer=new byte[65536];var remaining=e.Value.Length;int n;
                while((n=input2.Read(buffer,0,buffer.Length))!=0)
                {
                    ct.ThrowIfCancellationRequested();
                    // The copy is bounded by the declared length, so a stream that yields more
                    // data than its header states is rejected.
                    if(n>remaining)throw Invalid("ZIP-Dateigröße stimmt nicht überein.");
                    output.Write(buffer,0,n);remaining-=n;
                }
                // A short stream is also rejected, so every extracted file matches the size that
                // was counted earlier.
                if(remaining!=0)throw Invalid("ZIP-Datei ist unvollständig.");
                output.Flush(true);
            }
            // The archive name becomes missionName, and staging is passed on so tanker liveries
            // inside the archive can be prepared.
            return Folder(extract,mode,repository,keys,ct,Path.GetFileNameWithoutExtension(archive),staging);
        }
    }
    /// <summary>
    /// Gives every package the same pack. It reuses the pack that the catalog already records for
    /// these ids, or derives a new one from the name and the ids. The catalog with the new
    /// manifests swapped in must still pass DistributionRules.
    /// </summary>
    static void AssignPack(IReadOnlyList<ImportedContentPackage> packages,string name,RepositoryView repository,IReadOnlyDictionary<string,PublicKey> keys)
    {
        name=name.Trim();
        var existing=repository.Catalog.Select(d=>Wire.Verify<ContentManifest>(d,keys)).ToArray();
        var ids=new HashSet<string>(packages.Select(p=>p.Manifest.Id),StringComparer.OrdinalIgnoreCase);
        // Groups the packs of published manifests that share an id with this import. Two or more
        // distinct pack ids mean the selection mixes published modpacks.
        var packs=existing.Where(m=>ids.Contains(m.Id)&&m.Pack!=null).Select(m=>m.Pack!).GroupBy(p=>p.Id,StringComparer.OrdinalIgnoreCase).ToArray();
        if(packs.Length>1)throw Invalid("Die Auswahl enthält Bestandteile verschiedener veröffentlichter Modpacks. Bitte getrennt aufnehmen.");
        // A new pack id hashes the lowercased name and the sorted, lowercased ids joined by
        // newlines, keeping 32 characters. The same name and set of ids therefore give the same id
        // regardless of order or case.
        var pack=packs.Length==1?packs[0].First():new ContentPack{Id="pack-"+Wire.Hash(Encoding.UTF8.GetBytes(name.ToLowerInvariant()+"\n"+string.Join("\n",ids.OrderBy(id=>id,StringComparer.OrdinalIgnoreCase).Select(id=>id.ToLowerInvariant())))).Substring(0,32),Name=name};
        ContentPackRules.Validate(pack);
        // Each manifest gets its own ContentPack instance, which lets Folder later set Kind on
        // each one separately.
        foreach(var package in packages)package.Manifest.Pack=new ContentPack{Id=pack.Id,Name=pack.Name,Kind=pack.Kind};
        DistributionRules.Catalog(existing.Where(m=>!ids.Contains(m.Id)).Concat(packages.Select(p=>p.Manifest)).ToArray());
    }
    /// <summary>
    /// Walks the tree depth-first, pinning each visited folder's ancestors into the caller's pins.
    /// Returns file paths relative to source with forward slashes, sorted ordinally so two
    /// inventories can be compared element by element.
    /// </summary>
    static string[] Inventory(string source,OverlayPins pins,CancellationToken ct)
    {
        var result=new List<string>();var stack=new Stack<string>([source]);int entries=0;long bytes=0;
        while(stack.Count>0){ct.ThrowIfCancellationRequested();var folder=stack.Pop();pins.Add(NativeFiles.PinAncestors(folder,true));
            foreach(var entry in Directory.EnumerateFileSystemEntries(folder))
            {
                // Every entry is checked for reparse points before it is examined or followed, so
                // links cannot redirect the walk.
                ct.ThrowIfCancellationRequested();SafePaths.EnsureNoReparsePoints(entry);
                var rel=entry[(source.Length+1)..].Replace('\\','/');
                // The entry count includes directories. The depth limit is 32 segments, as in the
                // ZIP path check.
                if(++entries>MaxEntries||rel.Split('/').Length>32||ContentPath.Normalize(rel)!=rel)throw Invalid("Die Paketstruktur benötigt zu viele Ressourcen oder enthält ungültige Pfade.");
                if(Directory.Exists(entry))stack.Push(entry);
                else
                {
                    bytes=checked(bytes+new FileInfo(entry).Length);
                    if(result.Count>=MaxFiles||bytes>MaxBytes)throw Invalid("Für diese Dateiliste reicht der verfügbare Arbeitsspeicher nicht aus.");
                    result.Add(rel);
                }
            }
        }
        return result.OrderBy(p=>p,StringComparer.Ordinal).ToArray();
    }
    /// <summary>
    /// Groups relative file paths into routes, each with a target, a root and a type, and turns
    /// every route into a manifest with a derived id, the next version and placeholder hashes. The
    /// catalog must pass DistributionRules both before and after the new manifests are merged.
    /// </summary>
    static List<ImportedContentPackage> Plan(IEnumerable<string> paths,string mode,RepositoryView repository,IReadOnlyDictionary<string,PublicKey> keys,string? missionName=null)
    {
        if(mode!="Mixed"&&mode!="SavedGames"&&mode!="DcsInstallation"&&mode!="Mission"&&mode!="Livery"&&mode!="Mod")throw Invalid("Ungültige Inhaltskategorie.");
        var catalog=repository.Catalog.Select(d=>Wire.Verify<ContentManifest>(d,keys)).ToArray();
        DistributionRules.Catalog(catalog);
        var all=paths.ToArray();
        // Collects the folders that contain entry.lua by cutting the 10-character "/entry.lua"
        // suffix. These folders are exempt from flat SavedGames remapping below.
        var tanker=new HashSet<string>(all.Where(p=>p.EndsWith("/entry.lua",StringComparison.OrdinalIgnoreCase)).Select(p=>p[..^10]),StringComparer.OrdinalIgnoreCase);
        var groups=new Dictionary<string,Route>(StringComparer.OrdinalIgnoreCase);
        foreach(var raw in all)
        {
            if(mode=="Mission")
            {
                if(!raw.EndsWith(".miz",StringComparison.OrdinalIgnoreCase))throw Invalid("Missionspakete dürfen nur .miz-Dateien und Unterordner enthalten.");
                // In Mission mode every .miz file goes into one route with a fixed root, and files
                // keep their full relative paths.
                if(!groups.TryGetValue("missions",out var g))groups.Add("missions",g=new Route{Root="Missions/Jalreria",Target="SavedGames",Type="Mission"});
                g.Files.Add(raw);continue;
            }
            var parts=raw.Split('/');
            var offset=ContentSourceLayout.AnchorOffset(raw);
            // A tanker livery file forms its own SavedGames route keyed by the tanker root.
            // SourceRoot comes from the first matching file's folder, and files are stored by name
            // only.
            if(TankerLiveryImport.Aircraft(string.Join("/",parts.Skip(offset))) is string aircraft)
            {
                var tankerRoot=TankerLiveryImport.Root(aircraft);
                if(!groups.TryGetValue("SavedGames/"+tankerRoot,out var t))groups.Add("SavedGames/"+tankerRoot,t=new Route{Root=tankerRoot,SourceRoot=string.Join("/",parts[..^1]),Target="SavedGames",Type="Livery",Tanker=true});
                t.Files.Add(parts[^1]);continue;
            }
            // An explicit SavedGames or DcsInstallation folder at the anchor decides the target in
            // Mixed mode.
            var sourceTarget=string.Equals(parts[offset],"SavedGames",StringComparison.OrdinalIgnoreCase)?"SavedGames":string.Equals(parts[offset],"DcsInstallation",StringComparison.OrdinalIgnoreCase)?"DcsInstallation":null;
            var effective=mode=="Mixed"?sourceTarget:mode=="Livery"?"SavedGames":mode=="Mod"?"DcsInstallation":mode;
            if((mode=="SavedGames"||mode=="DcsInstallation")&&sourceTarget!=null&&sourceTarget!=mode)throw Invalid("Der explizite Zielordner passt nicht zur ausgewählten Paketstruktur.");
            // Skips the explicit target folder plus any anchor offset beneath it, so relative
            // starts at the content folder.
            if(sourceTarget!=null)offset+=1+ContentSourceLayout.AnchorOffset(string.Join("/",parts.Skip(offset+1)));
            if(effective!="SavedGames"&&effective!="DcsInstallation")throw Invalid("Gemischte Pakete benötigen eindeutige Ordner SavedGames und DcsInstallation.");
            var relative=parts.Skip(offset).ToArray();
            if(relative.Length<2)throw Invalid("Dateien müssen unter einem unterstützten Inhaltsordner liegen.");
            // True when the file lies at least four levels deep and its first three relative
            // folders hold an entry.lua.
            var tankerFile=relative.Length>=4&&tanker.Contains(string.Join("/",parts.Take(offset+3)));
            var flatSavedGames=effective=="SavedGames"&&!tankerFile?LiverySourceLayout.SavedGamesPath(string.Join("/",relative)):null;
            if(flatSavedGames!=null)
            {
                var flatRelative=flatSavedGames.Split('/');
                // Keeps the tail aligned: the offset moves by the change in length, so offset+take
                // still counts the source segments up to the same root. A remapped path one
                // segment longer moves the offset back by one.
                offset+=relative.Length-flatRelative.Length;
                relative=flatRelative;
                effective="SavedGames";
            }
            string type;int take;
            // In Livery and Mod modes, only SavedGames/Liveries paths at least four deep count as
            // liveries. The root depth is capped so at least one file segment remains.
            if(mode=="Livery"||mode=="Mod"){type=effective=="SavedGames"&&relative.Length>=4&&relative[0].Equals("Liveries",StringComparison.OrdinalIgnoreCase)?"Livery":"Mod";take=Math.Min(3,relative.Length-1);}
            else if(effective=="SavedGames"&&relative[0].Equals("Liveries",StringComparison.OrdinalIgnoreCase))(type,take)=("Livery",3);
            else if(effective=="SavedGames"&&relative[0].Equals("Mods",StringComparison.OrdinalIgnoreCase))(type,take)=("Mod",3);
            else if(effective=="DcsInstallation"&&new[]{"Bazar","CoreMods","Mods"}.Contains(relative[0],StringComparer.OrdinalIgnoreCase))(type,take)=("Mod",Math.Min(3,relative.Length-1));
            else throw Invalid("Das Paket enthält einen nicht unterstützten oder unklaren Zielordner.");
            // The file must lie below the root. For example, "Liveries/plane/skin/description.lua"
            // gives root "Liveries/plane/skin" and file "description.lua", while a path of only
            // three segments fails.
            if(relative.Length<=take)throw Invalid("Bitte die vollständige Paketstruktur einschließlich Flugzeug/Modkategorie und Paketnamen verwenden.");
            var root=string.Join("/",relative.Take(take));
            var source=string.Join("/",parts.Take(offset+take));
            var key=effective+"/"+root;
            // Case-insensitive keys merge routes that differ only in case. A second, different
            // source folder for the same target and root is rejected rather than merged.
            if(!groups.TryGetValue(key,out var group)){group=new Route{Root=root,SourceRoot=source,Target=effective,Type=type};groups.Add(key,group);}
            else if(!group.SourceRoot.Equals(source,StringComparison.OrdinalIgnoreCase))throw Invalid($"Mehrere Quellordner belegen dasselbe Ziel {effective}/{root}: „{group.SourceRoot}“ und „{source}“. Bitte nur eine Variante aufnehmen oder die Quellordner eindeutig benennen. Der vorhandene Entwurf bleibt erhalten.");
            group.Files.Add(string.Join("/",relative.Skip(take)));
        }
        if(groups.Count==0)throw Invalid("Der ausgewählte Ordner enthält keine vollständigen Inhaltspakete.");
        var result=new List<ImportedContentPackage>();
        foreach(var group in groups.Values)
        {
            // Outside Livery mode, every non-tanker livery must contain description.lua directly
            // in its root.
            if(mode!="Livery"&&group.Type=="Livery"&&!group.Tanker&&!group.Files.Contains("description.lua",StringComparer.OrdinalIgnoreCase))throw Invalid("Einer Livery fehlt description.lua.");
            // The mission id depends only on the lowercased mission name, so re-importing the same
            // name updates the same catalog entry.
            var missionId="mission-"+Wire.Hash(Encoding.UTF8.GetBytes((missionName??"").ToLowerInvariant()))[..32];
            // Missions match by id, and other packages by target and case-insensitive root.
            // SingleOrDefault throws if more than one catalog entry matches.
            var existing=catalog.SingleOrDefault(m=>group.Type=="Mission"?m.Id==missionId:m.Target==group.Target&&m.Root.Equals(group.Root,StringComparison.OrdinalIgnoreCase));
            if(existing is not null&&existing.Type!=group.Type)throw Invalid("Der vorhandene Pakettyp passt nicht zum Ziel.");
            // A new id hashes the lowercased root for liveries, or target/root for mods, keeping
            // 32 characters. Using only the root for liveries means the same root under either
            // target maps to one id.
            var pid=existing?.Id??(group.Type=="Mission"?missionId:(group.Type=="Livery"?"livery-":"mod-")+Wire.Hash(Encoding.UTF8.GetBytes((group.Type=="Livery"?group.Root:group.Target+"/"+group.Root).ToLowerInvariant()))[..32]);
            // A derived id already used by an entry for another target stops the import instead of
            // moving that package.
            if(existing is null&&catalog.Any(m=>m.Id.Equals(pid,StringComparison.OrdinalIgnoreCase)))throw Invalid("Die abgeleitete Paketkennung gehört bereits zu einem anderen Ziel. Keine automatische Zielmigration.");
            // Collects every known version of this id from history, the latest-version map and the
            // existing manifest. The next version is taken above their maximum.
            var versions=repository.History.Where(h=>h.PackageId.Equals(pid,StringComparison.OrdinalIgnoreCase)).Select(h=>Version.Parse(h.Version)).Concat(repository.LatestVersions.Where(h=>h.Key.Equals(pid,StringComparison.OrdinalIgnoreCase)).Select(h=>Version.Parse(h.Value))).Concat(existing is null?[]:new[]{Version.Parse(existing.Version)}).ToArray();
            var manifest=existing is null?new ContentManifest():Wire.Decode<ContentManifest>(Wire.Encode(existing));
            // Schema 3 applies to mods imported in Livery or Mod mode, 2 to other DcsInstallation
            // targets, and 1 otherwise.
            manifest.Schema=group.Type=="Mod"&&(mode=="Livery"||mode=="Mod")?3:group.Target=="DcsInstallation"?2:1;
            manifest.Id=pid;manifest.Name=existing?.Name??group.Root.Split('/').Last();
            manifest.Version=versions.Length==0?"1.0.0":Next(versions.Max()!).ToString();
            manifest.Type=group.Type;manifest.Target=group.Target;manifest.Root=existing?.Root??group.Root;
            if(group.Type=="Mission")manifest.Name=existing?.Name??missionName!;
            // Sizes and hashes are zero placeholders here. Folder fills them in after resolving
            // and hashing the real files.
            manifest.Files=group.Files.Select(f=>new ManifestFile{Path=f,Size=0,Sha256=new('0',64),Blob=new('0',64)}).ToList();
            AdministrationRules.Manifest(manifest);
            result.Add(new ImportedContentPackage{Source=group.SourceRoot,Manifest=manifest,BaseRevision=repository.Revision,NeedsTankerDescription=group.Tanker});
        }
        var changed=new HashSet<string>(result.Select(p=>p.Manifest.Id),StringComparer.OrdinalIgnoreCase);
        DistributionRules.Catalog(catalog.Where(m=>!changed.Contains(m.Id)).Concat(result.Select(p=>p.Manifest)).ToArray());
        return result;
    }
    static Version Next(Version v)=>v.Revision>=0&&v.Revision<int.MaxValue?new Version(v.Major,v.Minor,v.Build,v.Revision+1):v.Revision<0&&v.Build<int.MaxValue?new Version(v.Major,v.Minor,Math.Max(0,v.Build)+1):v.Minor<int.MaxValue?new Version(v.Major,v.Minor+1,0):v.Major<int.MaxValue?new Version(v.Major+1,0,0):throw Invalid("Keine weitere Paketversion möglich.");
    /// <summary>
    /// Streams SHA-256 in 64 KiB blocks and checks for cancellation between reads. Returns the
    /// digest as hex through Wire.Hex.
    /// </summary>
    static string Hash(Stream stream,CancellationToken ct){using var sha=SHA256.Create();var buffer=new byte[65536];int n;while((n=stream.Read(buffer,0,buffer.Length))!=0){ct.ThrowIfCancellationRequested();sha.TransformBlock(buffer,0,n,buffer,0);}sha.TransformFinalBlock(Array.Empty<byte>(),0,0);return Wire.Hex(sha.Hash!);}
    static ContentImportProblem Invalid(string text)=>new(text);
    /// <summary>
    /// Accumulates one planned package: its target, its root, the source folder it comes from, and
    /// its files relative to that folder.
    /// </summary>
    sealed class Route{public bool Tanker;public string SourceRoot="";public string Root="";public string Target="";public string Type="";public readonly List<string> Files=new();}
}
