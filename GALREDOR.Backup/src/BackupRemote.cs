/*
 * Client for the backend's backup endpoints under one origin. Every call goes through Send, which
 * checks the device lease for this owner and device and the backup-recovery feature. It checks
 * before and after the bearer is fetched and again after the response is read, and it retries once
 * after refreshing authorization on a 401. Upload and Download move a Wire-encoded document in
 * 262144-byte chunks, checking each chunk hash, the total length and the whole-document hash
 * against a plan.
 */
namespace GALREDOR.Backup;

using System.Net;
using System.Net.Http.Headers;
using GALREDOR.Infrastructure;
using GALREDOR.Protocol;

public sealed class BackupRemote : IBackupRemote, IDisposable {
    private readonly HttpClient http;
    private readonly string origin;
    private readonly string owner;
    private readonly string device;
    private readonly DeviceClient identity;
    public BackupRemote(OPSConfiguration configuration,
        DeviceClient identity, string owner, string device,
        HttpMessageHandler handler = null) {
        configuration.Validate();
        this.identity = identity;
        this.owner = owner;
        this.device = device;
        // Trailing slashes are trimmed from the origin so the joined path does not get a doubled
        // slash.
        origin = configuration.BackendOrigin.TrimEnd('/') + "/api/v1/" +
            BackendComposition.Brand + "/client/backups";
        // Redirects are not followed, so the bearer header only goes to the configured origin.
        // Response bodies above BackupFormat.MaxEncodedBytes are refused when buffered.
        http = new HttpClient(handler ??
            new HttpClientHandler { AllowAutoRedirect = false }) {
                Timeout = TimeSpan.FromSeconds(60),
                MaxResponseContentBufferSize = BackupFormat.MaxEncodedBytes
            };
    }

    /// <summary>
    /// Throws UnauthorizedAccessException unless a current lease exists, names this owner and
    /// device, and allows backup-recovery.
    /// </summary>
    private void Access() {
        DeviceLease lease = identity.CurrentLease(
            DateTimeOffset.UtcNow, false);
        if (lease is null || lease.Subject != owner ||
            lease.DeviceId != device ||
            !Features.Allows(lease, "backup-recovery"))
            throw new UnauthorizedAccessException();
    }

    private async Task<byte[]> Send(HttpMethod method, string path,
        byte[] body, CancellationToken ct) {
        // At most two passes. A 401 on the first pass refreshes online authorization and retries;
        // on the second pass a 401 goes to the success check like any other response.
        for (int attempt = 0; attempt < 2; attempt++) {
            ct.ThrowIfCancellationRequested();
            Access();
            string bearer = await identity.OnlineBearerAsync(ct)
                .ConfigureAwait(false);
            // Checked again because the lease can change while the bearer is being fetched.
            Access();
            using HttpRequestMessage request = new(method, origin + path);
            request.Headers.Authorization = new(
                "Bearer", bearer);
            if (body is not null)
                request.Content = new ByteArrayContent(body);
            using HttpResponseMessage response =
                await DiagnosticHttp.SendAsync(http, request, ct, true, false)
                    .ConfigureAwait(false);
            if (response.StatusCode == HttpStatusCode.Unauthorized &&
                attempt == 0) {
                await identity.RefreshOnlineAuthorizationAsync(ct)
                    .ConfigureAwait(false);
                Access();
                continue;
            }
            await RemoteRequestException.EnsureBufferedSuccessAsync(
                response).ConfigureAwait(false);
            byte[] bytes = await response.Content.ReadAsByteArrayAsync()
                .ConfigureAwait(false);
            // A lease lost during the transfer stops the bytes from being returned.
            Access();
            return bytes;
        }
        throw new UnauthorizedAccessException();
    }

    /// <summary>
    /// A non-null body is Wire-encoded; a null body sends the request without content.
    /// </summary>
    private async Task<T> Json<T>(HttpMethod method, string path,
        object body, CancellationToken ct)
        => Wire.Decode<T>(await Send(method, path,
            body is null ? null : Wire.Encode(body), ct).ConfigureAwait(false));

    public Task<BackupInventory> Inventory(CancellationToken ct)
        => Json<BackupInventory>(HttpMethod.Get, "/", null, ct);

    public Task<BackupBranch> CreateBranch(BackupBranchRequest request,
        CancellationToken ct)
        => Json<BackupBranch>(HttpMethod.Post, "/branches", request, ct);

    public async Task<BackupPoint> Upload(BackupUploadRequest request,
        BackupDocument document, CancellationToken ct) {
        // The document is encoded again and must give exactly the queued length and hash, so the
        // chunk hashes in the request still describe these bytes.
        BackupFormat.Validate(document);
        byte[] bytes = Wire.Encode(document);
        if (bytes.Length != request.Bytes ||
            Wire.Hash(bytes) != request.Hash)
            throw new InvalidDataException(
                "Queued backup bytes changed");
        BackupUploadStatus status = await Json<BackupUploadStatus>(
            HttpMethod.Post, "/uploads", request, ct)
            .ConfigureAwait(false);
        if (status.Id != request.Operation)
            throw new InvalidDataException("Upload identity differs");
        // If the server already committed this operation, its point is returned and no chunk is
        // resent.
        if (status.Committed is not null) return status.Committed;
        // Only the chunks the server reports as missing are sent, and each index must fall inside
        // the planned chunk list.
        foreach (int index in status.Missing) {
            if (index < 0 || index >= request.Chunks.Count)
                throw new InvalidDataException("Invalid missing chunk");
            // Chunk index i covers bytes from i*262144 to the next boundary, and the last chunk
            // can be shorter. For 600000 bytes, chunk 2 is bytes 524288 to 599999, which is 75712
            // long.
            byte[] data = bytes.Skip(index *
                262144)
                .Take(262144).ToArray();
            if (Wire.Hash(data) != request.Chunks[index])
                throw new InvalidDataException(
                    "Queued chunk differs");
            // The five-argument overload sends these raw chunk bytes as the body and decodes the
            // status reply.
            await Json<BackupUploadStatus>(HttpMethod.Put,
                "/uploads/" + request.Operation + "/" + index,
                null, ct, data).ConfigureAwait(false);
        }
        // new object() gives a non-null body, so the commit request carries encoded content.
        return await Json<BackupPoint>(HttpMethod.Post,
            "/uploads/" + request.Operation + "/commit",
            new object(), ct).ConfigureAwait(false);
    }

    /// <summary>
    /// Sends raw bytes as the body in place of an encoded object; the object argument is not used.
    /// </summary>
    private async Task<T> Json<T>(HttpMethod method, string path,
        object ignored, CancellationToken ct, byte[] raw)
        => Wire.Decode<T>(await Send(method, path, raw, ct)
            .ConfigureAwait(false));

    public async Task<BackupDocument> Download(string point,
        CancellationToken ct) {
        if (!BackupFormat.Id(point))
            throw new InvalidDataException("Invalid point");
        BackupUploadRequest plan = await Json<BackupUploadRequest>(
            HttpMethod.Get, "/points/" + point, null, ct)
            .ConfigureAwait(false);
        // The plan must be 1 to 201326592 bytes, with exactly ceil(Bytes/262144) chunk hashes,
        // each in id form. For 600000 bytes, (600000 + 262143) / 262144 = 3 chunks.
        if (plan.Bytes < 1 || plan.Bytes > 201326592L ||
            plan.Chunks is null || plan.Chunks.Count !=
                (plan.Bytes + 262144L - 1) /
                    262144L ||
            plan.Chunks.Any(h => !BackupFormat.Id(h)))
            throw new InvalidDataException(
                "Invalid backup download plan");
        using MemoryStream output = new();
        for (int i = 0; i < plan.Chunks.Count; i++) {
            byte[] data = await Send(HttpMethod.Get,
                "/points/" + point + "/" + i, null, ct)
                    .ConfigureAwait(false);
            // Each chunk must be at most 262144 bytes, match its planned hash and keep the running
            // total within Bytes. A chunk that is too short is caught only by the whole-length
            // check below.
            if (data.Length >
                    262144 ||
                Wire.Hash(data) != plan.Chunks[i] ||
                output.Length + data.Length > plan.Bytes)
                throw new InvalidDataException(
                    "Invalid backup download chunk");
            output.Write(data);
        }
        byte[] whole = output.ToArray();
        // The assembled bytes are checked for length and hash before decoding, and the decoded
        // document is validated before it is returned.
        if (whole.Length != plan.Bytes ||
            Wire.Hash(whole) != plan.Hash)
            throw new InvalidDataException("Invalid backup download");
        BackupDocument document = BackupFormat.Decode<BackupDocument>(whole);
        BackupFormat.Validate(document);
        return document;
    }

    public Task<BackupRestoreTicket> StartRestore(
        BackupRestoreRequest request, CancellationToken ct)
        => Json<BackupRestoreTicket>(HttpMethod.Post, "/restores",
            request, ct);

    public Task<BackupBranch> FinishRestore(BackupRestoreTicket ticket,
        CancellationToken ct)
        => Json<BackupBranch>(HttpMethod.Post, "/restores/finish",
            ticket, ct);
    public void Dispose() => http.Dispose();
}
