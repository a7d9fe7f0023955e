/*
 * Holds the data for a journaled file operation: each FileChange pairs a target with staged and
 * backup paths and before/after evidence, and FileJournal groups changes under a phase starting at
 * "Prepared".
 */
using System.Collections.Generic;
using System.Security.Cryptography;
using GALREDOR.Protocol;

namespace GALREDOR.Infrastructure;

public sealed class FileChange
{
    public string Target{get;set;}="";public string Staged{get;set;}="";public string Backup{get;set;}="";public FileEvidence? Before{get;set;}public FileEvidence? After{get;set;}
}

public sealed class FileJournal
{
    public PackageEvidence? Before{get;set;}public string TargetRoot{get;set;}="";public string Operation{get;set;}="";public string Phase{get;set;}="Prepared";
    public PackageEvidence After{get;set;}=new();public List<FileChange> Changes{get;set;}=new();
}
