/*
 * Models configuration gathered for backup. Each part keeps a private copy of its bytes, cloned
 * when built and again on every CopyContent call, so callers cannot change the stored content.
 * Size and the Sha256 value from Wire.Hash describe those bytes. Issues record a code, a path and
 * an optional category.
 */
using System.Collections.Generic;
using System.Security.Cryptography;
using GALREDOR.Core;
using GALREDOR.Protocol;
namespace GALREDOR.Backup{public sealed class BackupIssue{public string Code{get;}public string RelativePath{get;}public BackupCategory? Category{get;}internal BackupIssue(string code,string path,BackupCategory? category=null){Code=code;RelativePath=path;Category=category;}}public sealed class ConfigurationPart{private readonly byte[] bytes;public string RelativePath{get;}public BackupCategory Category{get;}public RestoreClass RestoreClass{get;}public string Adapter{get;}public string Sha256{get;}public long Size=>bytes.Length;internal ConfigurationPart(string path,BackupCategory category,RestoreClass restoreClass,string adapter,byte[] bytes){RelativePath=path;Category=category;RestoreClass=restoreClass;Adapter=adapter;this.bytes=(byte[])bytes.Clone();Sha256=Wire.Hash(bytes);}public byte[] CopyContent()=>(byte[])bytes.Clone();}
/// <summary>
/// A mutable accumulator: Parts and Issues start empty, the three counters start at zero, and
/// Context and Device stay null until assigned.
/// </summary>
internal sealed class AdaptedConfiguration{internal List<ConfigurationPart> Parts=[];internal List<BackupIssue> Issues=[];internal int BindingCommands,BindingEntries,SettingValues;internal string? Context,Device;}
}
