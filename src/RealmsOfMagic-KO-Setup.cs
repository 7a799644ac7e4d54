/*
 * Installs, verifies or removes a fixed set of game files from a package folder beside the
 * executable, driven by a JSON manifest whose contents are checked against hard-coded expectations
 * before anything is touched. Main parses arguments, loads the manifest, locates the game, runs
 * Validate, then reads any JSON receipt kept in the game folder; the receipt's status decides how
 * Install, Uninstall or Verify proceed. Target files are checked by SHA-256 before and after they
 * are written, originals are copied into a timestamped backup folder recorded in the receipt, and
 * the receipt is rewritten after each state change. A failed install rolls changed files back from
 * those backups, and a failed uninstall restores from a quarantine copy taken first. The static
 * fields set by Main and Validate are shared by the later steps, so Validate must run before any
 * other method reads them.
 */
using Microsoft.Win32;
using System;
using System.Collections.Generic;
using System.IO;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.RegularExpressions;
using System.Web.Script.Serialization;

/// <summary>
/// One manifest entry: path is the game-relative target, sha256 and bytes describe the final file,
/// payload_* describe what the package holds for it, and original_* describe the file the patch
/// expects to replace.
/// </summary>
public sealed class PatchFile{public string path,sha256,payload_kind,payload_path,payload_sha256;public long bytes,payload_bytes;public bool original_existed;public string original_sha256;}
/// <summary>
/// Byte replacement at offset; before and after are lowercase hex strings that Materialize requires
/// to be of equal length.
/// </summary>
public sealed class NativeEdit{public int offset;public string before,after;}
/// <summary>
/// Copies bytes from the unmodified executable into the region beyond its original length.
/// </summary>
public sealed class NativeCopyRange{public int source_offset,destination_offset,bytes;}
/// <summary>
/// Recipe for the executable: bytes is the patched length, original_bytes the expected original
/// length, and the lengths of patches and copy_ranges must equal the manifest's two native counts.
/// </summary>
public sealed class NativeRecipe{public string original_sha256,patched_sha256;public long bytes,original_bytes;public NativeEdit[] patches;public NativeCopyRange[] copy_ranges;}
/// <summary>
/// Top-level manifest; files must name exactly the Allowed paths, and the native counts are
/// cross-checked against the recipe in Materialize.
/// </summary>
public sealed class PatchManifest{public string patch_id,version,game_build,patch_creator;public PatchFile[] files;public int native_patch_count,native_copy_range_count;}
/// <summary>
/// Per-file receipt record; backup_relative_path is relative to the game root and is set only when
/// original_existed is true.
/// </summary>
public sealed class BackupFile{public string path,patched_sha256,original_sha256,backup_relative_path;public bool original_existed;}
/// <summary>
/// Persisted state; Install and Uninstall set status to INSTALLING, INSTALLED, ROLLED_BACK,
/// ROLLBACK_NEEDS_ATTENTION or UNINSTALLED.
/// </summary>
public sealed class Receipt{public string patch_id,version,status,game_root,backup_root,created_utc,installed_utc,uninstalled_utc,error,runtime_render="NOT_VERIFIED";public BackupFile[] files;}

public static class KoreanPatchInstaller
{
    /// <summary>
    /// MaxJsonLength counts characters, so 100*1024*1024 lets a large recipe full of hex edits
    /// deserialize.
    /// </summary>
    static readonly JavaScriptSerializer Json=new JavaScriptSerializer{MaxJsonLength=100*1024*1024,RecursionLimit=256};
    /// <summary>
    /// The only paths the manifest may list. An entry's index here also forms its backup name (see
    /// Leaf), so reordering this array changes expected backup paths and makes Installed reject
    /// receipts written before the change.
    /// </summary>
    static readonly string[] Allowed={"Windows64/RealmsOfMagic/Data/raceInfo.xml","Windows64/RealmsOfMagic/Data/racial_abilities.xml","Windows64/RealmsOfMagic/Data/Fonts/big_font.xml","Windows64/RealmsOfMagic/Data/Fonts/exp_default.xml","Windows64/RealmsOfMagic/Content/Paks/zz_RealmsOfMagic_KO_probe_P.pak","Windows64/RealmsOfMagic/Data/Fonts/medium_default.xml","Windows64/RealmsOfMagic/Data/NPCs - Dialogues.tsv","Windows64/RealmsOfMagic/Data/Fonts/medium_yellow.xml","Windows64/RealmsOfMagic/Data/Fonts/small_default.xml","Windows64/RealmsOfMagic/Binaries/Win64/RealmsOfMagic-Win64-Shipping.exe","Windows64/RealmsOfMagic/Data/NPCs - NPCs.csv","Windows64/RealmsOfMagic/Data/NPCs - Creatures.csv","Windows64/RealmsOfMagic/Data/mapMarks - List.csv","Windows64/RealmsOfMagic/Data/professions.xml","Windows64/RealmsOfMagic/Data/characterCustomization.xml","Windows64/RealmsOfMagic/Data/names.csv","Windows64/RealmsOfMagic/Data/itemsBehaviours.xml"};
    /// <summary>
    /// Set by Main and Validate, then read by the methods below.
    /// </summary>
    static string PackageRoot,GameRoot,ReceiptPath;static PatchManifest Manifest;

    /// <summary>
    /// Lowercase hex without dashes, the form every manifest and receipt hash is compared against
    /// with ordinal equality.
    /// </summary>
    static string Hash(string path){using(var f=File.OpenRead(path))using(var h=SHA256.Create())return BitConverter.ToString(h.ComputeHash(f)).Replace("-","").ToLowerInvariant();}
    /// <summary>
    /// Each rule failure becomes an InvalidOperationException whose message Main prints.
    /// </summary>
    static void Need(bool condition,string message){if(!condition)throw new InvalidOperationException(message);}
    static bool Same(string a,string b){return string.Equals(a,b,StringComparison.OrdinalIgnoreCase);}
    /// <summary>
    /// Returns root joined with relative, throwing unless relative is non-blank, not rooted, has no
    /// '..' segment and no colon, and the result lies strictly inside root.
    /// </summary>
    static string Bound(string root,string relative){
        Need(!string.IsNullOrWhiteSpace(relative)&&!Path.IsPathRooted(relative)&&!relative.Split(new[]{'/','\\'}).Contains("..")&&!relative.Contains(":"),"Unsafe relative path.");
        string full=Path.GetFullPath(root).TrimEnd('\\','/'),result=Path.GetFullPath(Path.Combine(full,relative));
        // Appending the separator stops a sibling such as C:\Game2 from passing as inside C:\Game,
        // and rejects root itself.
        Need(result.StartsWith(full+Path.DirectorySeparatorChar,StringComparison.OrdinalIgnoreCase),"Path escaped the intended root.");
        // Walks from the result up to root and refuses any existing file or directory carrying the
        // reparse-point attribute, so paths through a junction or symbolic link are rejected. For
        // root C:\G and a/b.xml it checks C:\G\a\b.xml, C:\G\a and C:\G when present; the length
        // guard ends the walk once above root.
        for(string c=result;!string.IsNullOrEmpty(c)&&c.Length>=full.Length;c=Path.GetDirectoryName(c)){if(File.Exists(c)||Directory.Exists(c))Need((File.GetAttributes(c)&FileAttributes.ReparsePoint)==0,"Reparse point not supported: "+c);if(Same(c,full))break;}
        return result;
    }
    /// <summary>
    /// Writes to a uniquely named temp file beside destination, then swaps it in with File.Replace,
    /// or moves it into place when no file exists, rather than writing destination directly. The
    /// finally removes the temp file if writing or swapping failed.
    /// </summary>
    static void AtomicWrite(string destination,byte[] bytes){
        Directory.CreateDirectory(Path.GetDirectoryName(destination));
        string temp=destination+".ko-temp-"+Guid.NewGuid().ToString("N");
        try{File.WriteAllBytes(temp,bytes);if(File.Exists(destination))File.Replace(temp,destination,null);else File.Move(temp,destination);}
        finally{if(File.Exists(temp))File.Delete(temp);}
    }
    /// <summary>
    /// Receipt goes out as UTF-8 without a byte-order mark through the same temp-and-swap path.
    /// </summary>
    static void SaveReceipt(Receipt r){AtomicWrite(ReceiptPath,new UTF8Encoding(false).GetBytes(Json.Serialize(r)));}
    /// <summary>
    /// Fails before copying unless from hashes to hash, and afterward unless to does too. With
    /// replace false, File.Copy refuses an existing destination, so an earlier backup is not
    /// overwritten; with replace true the copy goes through AtomicWrite.
    /// </summary>
    static void CopyExact(string from,string to,string hash,bool replace){Need(Hash(from)==hash,"Copy source hash mismatch: "+from);Directory.CreateDirectory(Path.GetDirectoryName(to));if(replace)AtomicWrite(to,File.ReadAllBytes(from));else File.Copy(from,to,false);Need(Hash(to)==hash,"Copy destination hash mismatch: "+to);}
    /// <summary>
    /// Backup name from the two-digit Allowed index plus the file name, e.g. index 3 for
    /// exp_default.xml gives 03-exp_default.xml.
    /// </summary>
    static string Leaf(PatchFile f){return Array.IndexOf(Allowed,f.path).ToString("D2")+"-"+Path.GetFileName(f.path);}
    /// <summary>
    /// Index-only name used inside uninstall quarantine folders, e.g. 09.bin for the shipping
    /// executable.
    /// </summary>
    static string ShortLeaf(PatchFile f){return Array.IndexOf(Allowed,f.path).ToString("D2")+".bin";}

    /// <summary>
    /// Throws if any other process's name contains the game's name; processes whose name cannot be
    /// read are skipped, and each Process object is disposed.
    /// </summary>
    static void Stopped(){
        int current=System.Diagnostics.Process.GetCurrentProcess().Id;
        foreach(var p in System.Diagnostics.Process.GetProcesses()){
            using(p){if(p.Id==current)continue;string name;try{name=p.ProcessName;}catch{continue;}Need(name.IndexOf("RealmsOfMagic",StringComparison.OrdinalIgnoreCase)<0,"Close Realms of Magic before installing or restoring patch files.");}
        }
    }
    /// <summary>
    /// Collects Steam library roots from the default Program Files (x86) folder and the SteamPath
    /// registry value, then adds each "path" entry found in a root's libraryfolders.vdf.
    /// </summary>
    static string FindGame(){
        var roots=new HashSet<string>(StringComparer.OrdinalIgnoreCase);string programFiles=Environment.GetFolderPath(Environment.SpecialFolder.ProgramFilesX86);if(!string.IsNullOrEmpty(programFiles))roots.Add(Path.Combine(programFiles,"Steam"));
        using(var key=Registry.CurrentUser.OpenSubKey(@"Software\Valve\Steam")){if(key!=null){string p=key.GetValue("SteamPath") as string;if(!string.IsNullOrEmpty(p))roots.Add(p);}}
        // Iterates a snapshot, so libraries added here are not searched for further vdf files; the
        // vdf stores backslashes doubled, which Replace undoes.
        foreach(string root in roots.ToArray()){string v=Path.Combine(root,@"steamapps/libraryfolders.vdf");if(File.Exists(v))foreach(Match m in Regex.Matches(File.ReadAllText(v),@"""path""\s+""([^""]+)"""))roots.Add(m.Groups[1].Value.Replace(@"\\",@"\"));}
        // A root counts only if the game folder under it holds the shipping executable; zero or
        // several matches both fail, asking for -GameRoot.
        string[] candidates=roots.Select(r=>Path.GetFullPath(Path.Combine(r,"steamapps/common/Realms of Magic"))).Where(r=>File.Exists(Path.Combine(r,"Windows64/RealmsOfMagic/Binaries/Win64/RealmsOfMagic-Win64-Shipping.exe"))).Distinct(StringComparer.OrdinalIgnoreCase).ToArray();Need(candidates.Length==1,"Specify -GameRoot with the Realms of Magic installation directory.");return candidates[0];
    }
    /// <summary>
    /// Checks the manifest against hard-coded identity, build, counts and file list, then the game
    /// folder and each package payload, and finally sets ReceiptPath; nothing in the game folder is
    /// written here.
    /// </summary>
    static void Validate(){
        Need(Manifest!=null&&Manifest.patch_id=="REALMS-OF-MAGIC-KO"&&Manifest.version=="1.0.2-license-notice","Unknown patch manifest.");
        Need(Manifest.game_build=="17024019"&&Manifest.patch_creator=="MELNONEX","Unexpected Steam build or patch creator.");
        Need(Manifest.native_patch_count>0&&Manifest.native_patch_count<=512&&Manifest.native_copy_range_count>=0&&Manifest.native_copy_range_count<=16,"Unexpected native recipe counts.");
        // Compares sorted lists, so manifest order may differ from Allowed, while the length and
        // sequence checks rule out missing, extra or duplicate paths.
        Need(Manifest.files!=null&&Manifest.files.Length==Allowed.Length&&Manifest.files.Select(f=>f.path).OrderBy(s=>s,StringComparer.Ordinal).SequenceEqual(Allowed.OrderBy(s=>s,StringComparer.Ordinal)),"Unexpected target files in manifest.");
        GameRoot=Path.GetFullPath(GameRoot).TrimEnd('\\','/');Need(Directory.Exists(GameRoot),"Game directory does not exist.");Need(File.Exists(Bound(GameRoot,@"Windows64/RealmsOfMagic/Binaries/Win64/RealmsOfMagic-Win64-Shipping.exe")),"Expected Windows64 game executable was not found.");
        // The Steam app manifest sits two levels above the game root, in steamapps; its buildid
        // must equal game_build exactly.
        string steamapps=Directory.GetParent(GameRoot).Parent.FullName,acf=Path.Combine(steamapps,"appmanifest_490280.acf");Need(File.Exists(acf)&&Regex.IsMatch(File.ReadAllText(acf),"\"buildid\"\\s+\""+Regex.Escape(Manifest.game_build)+"\""),"This patch expects Steam build "+Manifest.game_build+".");
        foreach(PatchFile f in Manifest.files){
            // Only the .pak target is new; each other target must already exist and carry an
            // original hash, which drives backup in Install and restore in Uninstall.
            Need(Regex.IsMatch(f.sha256??"","^[0-9a-f]{64}$"),"Invalid payload hash.");Need(f.original_existed==!f.path.EndsWith(".pak",StringComparison.OrdinalIgnoreCase),"Unexpected backup policy.");if(f.original_existed)Need(Regex.IsMatch(f.original_sha256??"","^[0-9a-f]{64}$"),"Invalid original hash.");
            // Only the shipping executable uses binary_delta, rebuilt from
            // Native/native-patch.json; every other file is a plain copy stored under Payload/ at
            // its game-relative path.
            Need(f.payload_kind=="copy"||f.payload_kind=="binary_delta","Unknown payload kind.");bool native=f.payload_kind=="binary_delta";Need(native==f.path.EndsWith("Shipping.exe",StringComparison.Ordinal),"Unexpected binary delta target.");Need(f.payload_path==(native?"Native/native-patch.json":"Payload/"+f.path),"Unexpected payload path.");
            // For copy payloads the package file is the final file, so its hash and size must
            // equal the target's; the last Bound call is made only for its path checks.
            string payload=Bound(PackageRoot,f.payload_path);Need(new FileInfo(payload).Length==f.payload_bytes&&Hash(payload)==f.payload_sha256,"Package payload differs: "+f.path);if(!native)Need(f.payload_sha256==f.sha256&&f.payload_bytes==f.bytes,"Copy payload metadata differs.");Bound(GameRoot,f.path);
        }
        ReceiptPath=Bound(GameRoot,"RealmsOfMagic-KO-install.json");
    }

    /// <summary>
    /// Accepts only non-empty, even-length lowercase hex, e.g. "ff00" gives {255,0}; uppercase
    /// digits throw.
    /// </summary>
    static byte[] Hex(string s){Need(s!=null&&s.Length>0&&s.Length%2==0&&Regex.IsMatch(s,"^[0-9a-f]+$"),"Invalid delta bytes.");byte[] result=new byte[s.Length/2];for(int i=0;i<result.Length;i++)result[i]=Convert.ToByte(s.Substring(i*2,2),16);return result;}
    /// <summary>
    /// Copy payloads are returned as read; the executable is rebuilt from the installed original
    /// plus the recipe and must hash to the manifest's sha256 before it is returned.
    /// </summary>
    static byte[] Materialize(PatchFile f){
        if(f.payload_kind=="copy")return File.ReadAllBytes(Bound(PackageRoot,f.payload_path));
        NativeRecipe r=Json.Deserialize<NativeRecipe>(File.ReadAllText(Bound(PackageRoot,f.payload_path),Encoding.UTF8));
        Need(r!=null&&r.original_sha256==f.original_sha256&&r.patched_sha256==f.sha256&&r.bytes==f.bytes&&r.patches!=null&&r.patches.Length==Manifest.native_patch_count&&r.copy_ranges!=null&&r.copy_ranges.Length==Manifest.native_copy_range_count,"Native delta metadata differs.");
        // Output must exceed the original by less than 16777216 bytes; the original fills the
        // front and the tail stays zero until edits or copy ranges write it. checked throws if
        // bytes exceeds int range.
        string target=Bound(GameRoot,f.path);Need(Hash(target)==f.original_sha256,"Native original differs.");byte[] original=File.ReadAllBytes(target);Need(r.original_bytes==original.LongLength&&r.bytes>r.original_bytes&&r.bytes<r.original_bytes+16777216L,"Native output size differs.");byte[] result=new byte[checked((int)r.bytes)];Buffer.BlockCopy(original,0,result,0,original.Length);
        // Half-open [start,end) ranges already written, used to reject any edit or copy that
        // overlaps another.
        var claimed=new List<Tuple<long,long>>();
        // Each edit requires the current bytes to equal before, then writes after; an edit in the
        // tail must therefore expect zeros. Ranges [10,14) and [12,16) overlap because 10<16 and
        // 12<14.
        foreach(NativeEdit e in r.patches){byte[] before=Hex(e.before),after=Hex(e.after);Need(before.Length==after.Length&&e.offset>=0&&e.offset+(long)before.Length<=result.LongLength,"Native delta range differs.");long end=e.offset+(long)before.Length;Need(!claimed.Any(p=>e.offset<p.Item2&&p.Item1<end),"Overlapping native delta range.");claimed.Add(Tuple.Create((long)e.offset,end));for(int i=0;i<before.Length;i++){Need(result[e.offset+i]==before[i],"Native delta original instruction differs.");result[e.offset+i]=after[i];}}
        // Copy ranges read only from the original and may write only at or past its end, e.g.
        // original length 1000 allows destination 1000 onward, without overlapping edits or each
        // other.
        foreach(NativeCopyRange c in r.copy_ranges){Need(c.bytes>0&&c.source_offset>=0&&c.source_offset+(long)c.bytes<=original.LongLength&&c.destination_offset>=original.LongLength&&c.destination_offset+(long)c.bytes<=result.LongLength,"Native local copy range differs.");long end=c.destination_offset+(long)c.bytes;Need(!claimed.Any(p=>c.destination_offset<p.Item2&&p.Item1<end),"Overlapping native local copy range.");claimed.Add(Tuple.Create((long)c.destination_offset,end));Buffer.BlockCopy(original,c.source_offset,result,c.destination_offset,c.bytes);}
        using(var h=SHA256.Create())Need(BitConverter.ToString(h.ComputeHash(result)).Replace("-","").ToLowerInvariant()==f.sha256,"Native delta output hash differs.");
        return result;
    }
    /// <summary>
    /// Unpatched-state check: existing originals must match their recorded hashes, and the new .pak
    /// path must exist neither as file nor as directory. Install preflight, rollback and Uninstall
    /// all rely on it.
    /// </summary>
    static void Originals(){foreach(PatchFile f in Manifest.files){string p=Bound(GameRoot,f.path);if(f.original_existed)Need(File.Exists(p)&&Hash(p)==f.original_sha256,"Original file differs; no game payload was changed: "+f.path);else Need(!File.Exists(p)&&!Directory.Exists(p),"Target patch already exists; refusing to overwrite: "+f.path);}}
    /// <summary>
    /// Throws unless the receipt is INSTALLED for this version and game root, holds exactly one
    /// matching record per manifest file, every target hashes to its patched value, and each
    /// original backup sits at its Leaf path with the original hash. It changes no files.
    /// </summary>
    static void Installed(Receipt r){
        Need(r!=null&&r.patch_id==Manifest.patch_id&&r.version==Manifest.version&&r.status=="INSTALLED"&&Same(r.game_root,GameRoot),"No matching installed patch receipt.");Need(r.backup_root!=null&&r.backup_root.StartsWith("RealmsOfMagic-KO-backups/"+Manifest.version+"/",StringComparison.Ordinal)&&r.files!=null&&r.files.Length==Manifest.files.Length,"Receipt backup metadata differs.");Bound(GameRoot,r.backup_root);
        foreach(PatchFile f in Manifest.files){BackupFile[] b=r.files.Where(x=>x.path==f.path).ToArray();Need(b.Length==1,"Receipt target differs.");Need(b[0].patched_sha256==f.sha256&&b[0].original_existed==f.original_existed&&b[0].original_sha256==f.original_sha256,"Receipt hashes differ.");string p=Bound(GameRoot,f.path);Need(File.Exists(p)&&Hash(p)==f.sha256,"Installed file differs; no files changed: "+f.path);if(f.original_existed){Need(b[0].backup_relative_path==r.backup_root+"/originals/"+Leaf(f),"Receipt backup path differs.");Need(Hash(Bound(GameRoot,b[0].backup_relative_path))==f.original_sha256,"Original backup differs: "+f.path);}}
    }
    /// <summary>
    /// files_changed is the manifest's file count whatever the state, and the remaining fields are
    /// constants.
    /// </summary>
    static object Result(string state,Receipt r){return new{status=state,patch_id=Manifest.patch_id,version=Manifest.version,game_root=GameRoot,files_changed=Manifest.files.Length,backup_root=r==null?null:r.backup_root,runtime_render="NOT_VERIFIED",scope="FILES_ONLY",not_emulation=true,required_next_level="HOLD_SCREEN_REVIEW",game_launched=false,note="Steam launch and direct installed-game screen review are required; file verification does not certify Korean display."};}

    /// <summary>
    /// A same-version INSTALLED receipt is only re-verified; any status other than UNINSTALLED or
    /// ROLLED_BACK stops. Every payload is built in memory before backups or a receipt are written,
    /// so a bad recipe fails with the game untouched.
    /// </summary>
    static object Install(Receipt prior){
        if(prior!=null&&prior.status=="INSTALLED"){Need(prior.version==Manifest.version,"An earlier patch ("+prior.version+") is installed. Restore it with that version's installer before installing this new patch. Existing originals and backup records are preserved.");Installed(prior);return Result("VERIFIED_INSTALLED",prior);}Need(prior==null||prior.status=="UNINSTALLED"||prior.status=="ROLLED_BACK","An incomplete or different installation receipt requires inspection.");Stopped();Originals();
        var payloads=new Dictionary<string,byte[]>();foreach(var f in Manifest.files)payloads.Add(f.path,Materialize(f));
        // The backup folder combines the version, UTC time to the second and eight GUID
        // characters, so each install gets its own folder; a prior receipt is copied there before
        // being overwritten.
        var r=new Receipt{patch_id=Manifest.patch_id,version=Manifest.version,status="INSTALLING",game_root=GameRoot,created_utc=DateTime.UtcNow.ToString("o"),backup_root="RealmsOfMagic-KO-backups/"+Manifest.version+"/"+DateTime.UtcNow.ToString("yyyyMMddTHHmmss")+"-"+Guid.NewGuid().ToString("N").Substring(0,8)};Directory.CreateDirectory(Bound(GameRoot,r.backup_root));if(prior!=null)File.Copy(ReceiptPath,Bound(GameRoot,r.backup_root+"/previous-installation-receipt.json"),false);var backups=new List<BackupFile>();
        // Backups and an INSTALLING receipt are saved before any target is written, so an
        // interrupted run leaves a receipt pointing at the backups, and that status makes a rerun
        // stop for inspection.
        foreach(PatchFile f in Manifest.files){var b=new BackupFile{path=f.path,patched_sha256=f.sha256,original_existed=f.original_existed,original_sha256=f.original_sha256};if(f.original_existed){b.backup_relative_path=r.backup_root+"/originals/"+Leaf(f);CopyExact(Bound(GameRoot,f.path),Bound(GameRoot,b.backup_relative_path),f.original_sha256,false);}backups.Add(b);}r.files=backups.ToArray();SaveReceipt(r);
        // Each target is rechecked just before writing and added to changed first, so a failed
        // write is still rolled back. Replaced files hashing to the patched version are restored
        // from backup, a created .pak is moved into failed-install, and a file matching neither
        // hash aborts rollback with ROLLBACK_NEEDS_ATTENTION.
        var changed=new List<PatchFile>();try{foreach(PatchFile f in Manifest.files){Stopped();string p=Bound(GameRoot,f.path);if(f.original_existed)Need(Hash(p)==f.original_sha256,"Target changed after preflight.");else Need(!File.Exists(p),"Patch target appeared after preflight.");changed.Add(f);AtomicWrite(p,payloads[f.path]);Need(Hash(p)==f.sha256,"Installed payload hash differs.");}r.status="INSTALLED";r.installed_utc=DateTime.UtcNow.ToString("o");Installed(r);SaveReceipt(r);return Result("INSTALLED_FILES_VERIFIED",r);}catch(Exception ex){r.error=ex.Message;try{foreach(var f in changed){string p=Bound(GameRoot,f.path);if(f.original_existed){string h=Hash(p);Need(h==f.sha256||h==f.original_sha256,"Unexpected changed file retained for inspection: "+p);if(h!=f.original_sha256)CopyExact(Bound(GameRoot,r.files.Single(b=>b.path==f.path).backup_relative_path),p,f.original_sha256,true);}else if(File.Exists(p)){Need(Hash(p)==f.sha256,"Unexpected patch file retained for inspection.");string failed=Bound(GameRoot,r.backup_root+"/failed-install/"+Leaf(f));Directory.CreateDirectory(Path.GetDirectoryName(failed));File.Move(p,failed);}}Originals();r.status="ROLLED_BACK";SaveReceipt(r);}catch(Exception re){r.status="ROLLBACK_NEEDS_ATTENTION";r.error=ex.Message+" / "+re.Message;SaveReceipt(r);throw;}throw new InvalidOperationException("Install failed; original targets restored: "+ex.Message,ex);}
    }
    /// <summary>
    /// Refuses without a receipt, and an UNINSTALLED receipt only rechecks originals. Otherwise
    /// every patched file is copied into quarantine/s first, so a failure partway can put the
    /// patched files back and restore INSTALLED status.
    /// </summary>
    static object Uninstall(Receipt r){
        Stopped();Need(r!=null,"No receipt; refusing to guess original files.");if(r.status=="UNINSTALLED"){Originals();return Result("ALREADY_UNINSTALLED",r);}Installed(r);string quarantine=r.backup_root+"/uninstall-"+Guid.NewGuid().ToString("N").Substring(0,8);foreach(var f in Manifest.files)CopyExact(Bound(GameRoot,f.path),Bound(GameRoot,quarantine+"/s/"+ShortLeaf(f)),f.sha256,false);
        // Replaced files are restored from their recorded backups and the .pak is moved into
        // quarantine/r; Originals then confirms the unpatched state before the receipt becomes
        // UNINSTALLED.
        var changed=new List<PatchFile>();try{foreach(PatchFile f in Manifest.files){Stopped();string p=Bound(GameRoot,f.path);Need(Hash(p)==f.sha256,"Target changed after preflight.");changed.Add(f);if(f.original_existed)CopyExact(Bound(GameRoot,r.files.Single(b=>b.path==f.path).backup_relative_path),p,f.original_sha256,true);else{string dest=Bound(GameRoot,quarantine+"/r/"+ShortLeaf(f));Directory.CreateDirectory(Path.GetDirectoryName(dest));File.Move(p,dest);}}Originals();r.status="UNINSTALLED";r.uninstalled_utc=DateTime.UtcNow.ToString("o");SaveReceipt(r);return Result("UNINSTALLED_ORIGINALS_VERIFIED",r);}catch{foreach(var f in changed)CopyExact(Bound(GameRoot,quarantine+"/s/"+ShortLeaf(f)),Bound(GameRoot,f.path),f.sha256,true);r.status="INSTALLED";SaveReceipt(r);throw;}
    }
    /// <summary>
    /// With no arguments it installs into the auto-detected game folder and waits for Enter; -Quiet
    /// suppresses the wait. Success prints one JSON line and returns 0; failure writes to stderr
    /// and returns 1.
    /// </summary>
    public static int Main(string[] args){
        Console.OutputEncoding=new UTF8Encoding(false);bool pause=args.Length==0;
        // An unknown argument or a flag missing its value throws the usage text. The package root
        // is the executable's own folder, which must hold patch-manifest.json and the payloads;
        // Verify with no receipt fails inside Installed.
        try{string action="Install";GameRoot=null;for(int i=0;i<args.Length;i++){if(Same(args[i],"-Action")&&i+1<args.Length)action=args[++i];else if(Same(args[i],"-GameRoot")&&i+1<args.Length)GameRoot=args[++i];else if(Same(args[i],"-Quiet"))pause=false;else throw new ArgumentException("Usage: RealmsOfMagic-KO-Setup.exe -Action Install|Verify|Uninstall [-GameRoot directory] [-Quiet]");}Need(Same(action,"Install")||Same(action,"Verify")||Same(action,"Uninstall"),"Unknown action.");PackageRoot=AppDomain.CurrentDomain.BaseDirectory;Manifest=Json.Deserialize<PatchManifest>(File.ReadAllText(Path.Combine(PackageRoot,"patch-manifest.json"),Encoding.UTF8));if(string.IsNullOrWhiteSpace(GameRoot))GameRoot=FindGame();Validate();Receipt receipt=File.Exists(ReceiptPath)?Json.Deserialize<Receipt>(File.ReadAllText(ReceiptPath,Encoding.UTF8)):null;object result;if(Same(action,"Verify")){Installed(receipt);result=Result("VERIFIED_INSTALLED",receipt);}else if(Same(action,"Uninstall"))result=Uninstall(receipt);else result=Install(receipt);Console.WriteLine(Json.Serialize(result));if(pause){Console.WriteLine("Press Enter to close.");Console.ReadLine();}return 0;
        }catch(Exception ex){Console.Error.WriteLine("ERROR: "+ex.Message);Console.Error.WriteLine("DETAIL: "+ex.ToString());if(pause){Console.WriteLine("Press Enter to close.");Console.ReadLine();}return 1;}
    }
}
