/*
 * Holds whether an update route is assigned, and an assignment head with subject, device, revision
 * and optional pinned version.
 */
using GALREDOR.Protocol;
namespace GALREDOR.Infrastructure;
internal sealed class UpdateRoute {public bool Assigned{get;set;}}
internal sealed class AssignmentHead {public string Subject{get;set;}="";public string DeviceId{get;set;}="";public long Revision{get;set;}public string? PinnedVersion{get;set;}}
