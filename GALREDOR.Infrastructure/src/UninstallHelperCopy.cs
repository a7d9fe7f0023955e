/*
 * A stored uninstall helper copy, with schema 2 by default, holding installation, setup
 * generation, identities and runtime evidence.
 */
namespace GALREDOR.Infrastructure;
internal sealed class UninstallHelperCopy {public int Schema{get;set;}=2;public string InstallationId{get;set;}="";public string SetupGeneration{get;set;}="";public string InstallIdentity{get;set;}="";public string DataIdentity{get;set;}="";public PackageEvidence Runtime{get;set;}=new();}
