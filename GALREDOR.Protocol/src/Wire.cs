/*
 * Wire turns protocol objects into UTF-8 JSON and back, and enforces a byte budget that depends on
 * the target type. Decoding first rejects oversized input, then parses the JSON and rejects any
 * object with a repeated property name, and only then deserializes. Signing wraps the encoded
 * payload in a SignedDocument, and Verify checks the signature before handing the payload to
 * Decode. The file also validates device leases and provides hashing and random hex identifiers.
 */
using GALREDOR.Core;
using System;
using System.Buffers;
using System.Collections.Generic;
using System.IO;
using System.IO.Compression;
using System.Linq;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
using System.Text.Json.Serialization;

namespace GALREDOR.Protocol;

public static class Wire {
    public const int SmallDocumentBytes = 4*1024*1024;
    /// <summary>
    /// Property names must match case exactly, and depth is capped at 32, the same limit
    /// DecodeBounded gives its parser.
    /// </summary>
    public static readonly JsonSerializerOptions Options = new() { PropertyNameCaseInsensitive=false, MaxDepth=32 }; 
    public static byte[] Encode<T>(T value)=>JsonSerializer.SerializeToUtf8Bytes(value,Options);
    public static byte[] EncodeMetadata<T>(T value) { byte[] bytes = Encode(value); if (bytes.Length > ContentCapacity.MetadataBytes) throw new InvalidDataException("Document exceeds available metadata resources."); return bytes; }
    public static int DocumentBytes<T>() { return IsContent(typeof(T)) ? ContentCapacity.MetadataBytes : SmallDocumentBytes; }
    /// <summary>
    /// Arrays are judged by their element type, and generics match if any type argument matches, so
    /// List&lt;ClientStatus&gt; gets the metadata budget.
    /// </summary>
    static bool IsContent(Type type){
        if(type.IsArray) return IsContent(type.GetElementType()!);
        if(type.IsGenericType&&type.GetGenericArguments().Any(IsContent))return true;
        return type==typeof(ContentManifest)||type==typeof(SignedDocument)||type==typeof(ContentSetSnapshot)||type==typeof(RepositoryView)||type==typeof(DistributionDraftRequest)||type==typeof(DistributionDraftView)||type==typeof(DistributionSnapshot)||type==typeof(DistributionReceipt)||type==typeof(ClientStatus)||type==typeof(DeviceStatusView)||type==typeof(DevicePage);
    }
    public static T? Decode<T>(byte[] bytes)=>DecodeBounded<T>(bytes,DocumentBytes<T>());
    public static T? DecodeMetadata<T>(byte[] bytes)=>DecodeBounded<T>(bytes,ContentCapacity.MetadataBytes);
    /// <summary>
    /// The full tree is checked for duplicate names before the serializer runs. A null result
    /// throws, so callers never receive null.
    /// </summary>
    public static T? DecodeBounded<T>(byte[] bytes,int maximum) { if(bytes.Length>maximum)throw new InvalidDataException("Document exceeds available metadata resources.");using JsonDocument document=JsonDocument.Parse(bytes,new JsonDocumentOptions{MaxDepth=32});Unique(document.RootElement);T? value=JsonSerializer.Deserialize<T>(bytes,Options); return value!=null?value:throw new InvalidDataException("Empty document."); }
    /// <summary>
    /// Names are compared ordinally, so "Id" and "id" are distinct and do not count as duplicates.
    /// </summary>
    static void Unique(JsonElement element){ if(element.ValueKind==JsonValueKind.Object){HashSet<string> names=new(StringComparer.Ordinal);foreach(var property in element.EnumerateObject()){if(!names.Add(property.Name))throw new InvalidDataException("Duplicate JSON property.");Unique(property.Value);}} if(element.ValueKind==JsonValueKind.Array)foreach(var child in element.EnumerateArray())Unique(child); }
    /// <summary>
    /// The signature covers exactly the UTF-8 bytes placed, base64-encoded, in Payload.
    /// </summary>
    public static SignedDocument Sign<T>(T value,string keyId,RSA privateKey)=>new(){KeyId=keyId,Payload=Convert.ToBase64String(Encode(value)),Signature=Convert.ToBase64String(privateKey.SignData(Encode(value),HashAlgorithmName.SHA256,RSASignaturePadding.Pkcs1))};
    /// <summary>
    /// Every precheck failure reports an untrusted key. The payload limit allows for base64 growth:
    /// with 4 MiB, 4194304*4/3+4 gives 5592409 characters.
    /// </summary>
    public static T Verify<T>(SignedDocument document,IReadOnlyDictionary<string,PublicKey> trusted){if(document==null||document.Payload==null||document.Signature==null||document.KeyId==null||document.Payload.Length>DocumentBytes<T>()*4L/3L+4||document.Signature.Length>2048||!trusted.TryGetValue(document.KeyId,out PublicKey? key))throw new CryptographicException("Untrusted signing key.");byte[] data=Convert.FromBase64String(document.Payload);using RSA rsa=key.Open();if(!rsa.VerifyData(data,Convert.FromBase64String(document.Signature),HashAlgorithmName.SHA256,RSASignaturePadding.Pkcs1))throw new CryptographicException("Invalid signature.");return Decode<T>(data)!;}
    public static byte[] ProofBytes(string purpose,string device,string challenge,string nonce)=>Encoding.UTF8.GetBytes("CYVATO/1\n"+purpose+"\n"+device+"\n"+challenge+"\n"+nonce);
    /// <summary>
    /// Checks run in the order binding, lifetime, not-yet-valid, then expiry. The offline window
    /// must be exactly 604800 seconds after CheckedAt, and the online window at most 600. For
    /// example, CheckedAt 1000 requires OfflineUntil 605800, and an online check at or after
    /// OnlineUntil fails as Expired.
    /// </summary>
    public static void ValidateLease(DeviceLease lease,string issuer,string device,string fingerprint,DateTimeOffset now,bool online){long seconds=now.ToUnixTimeSeconds();if(lease.Schema!=1||lease.Issuer!=issuer||lease.DeviceId!=device||lease.DeviceFingerprint!=fingerprint||string.IsNullOrWhiteSpace(lease.Subject))throw new LeaseValidationException(LeaseValidationFailure.Binding);if(lease.CheckedAt<0||lease.CheckedAt>253401695999||lease.OfflineUntil!=lease.CheckedAt+7L*24*60*60||lease.OnlineUntil<lease.CheckedAt||lease.OnlineUntil>lease.CheckedAt+10L*60)throw new LeaseValidationException(LeaseValidationFailure.Lifetime);if(lease.CheckedAt>seconds)throw new LeaseValidationException(LeaseValidationFailure.NotYetValid);if(seconds>=(online?lease.OnlineUntil:lease.OfflineUntil))throw new LeaseValidationException(LeaseValidationFailure.Expired);}
    public static string Hex(byte[] bytes)=>Convert.ToHexString(bytes).ToLowerInvariant();
    public static string Hash(Stream data){using SHA256 sha=SHA256.Create();return Hex(sha.ComputeHash(data));}
    public static string Hash(byte[] data){using SHA256 sha=SHA256.Create();return Hex(sha.ComputeHash(data));}
    /// <summary>
    /// 32 random bytes yield a 64-character lowercase hex string.
    /// </summary>
    public static string RandomId(){using RandomNumberGenerator random=RandomNumberGenerator.Create();byte[] bytes=new byte[32];random.GetBytes(bytes);return Hex(bytes);}
}
