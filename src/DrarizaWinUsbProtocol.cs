/*
 * Frames signed requests for a USB device and checks its signed replies with a shared HMAC-SHA256
 * key. Encode and Decode sign the body's SHA-256 hash under different prefixes, so the caller must
 * pass the same nonce to both.
 */
using System;
using System.Linq;
using System.IO;
using System.Security.Cryptography;
using System.Text;
using System.Text.Json;
namespace parcheo;
internal static class DrarizaWinUsbProtocol
{
 internal static byte[] Encode(byte[] key,string nonce,string body)
 {
  if(nonce.Length!=32||!nonce.All(Uri.IsHexDigit))throw new InvalidDataException("Nonce USB inválido.");
  // The frame has no separators: a 32-character nonce, a 64-character lowercase hex tag, then the
  // body.
  byte[] bytes=Encoding.UTF8.GetBytes(nonce+Sign(key,"WINUSB|"+nonce+"|"+Hash(body))+body);
  if(bytes.Length>16384)throw new IOException("El fotograma supera el límite USB.");
  return bytes;
 }
 internal static JsonDocument Decode(byte[] key,string nonce,ReadOnlyMemory<byte> bytes)
 {
  // Oversized replies are rejected before any JSON parsing.
  if(bytes.Length>2047)throw new InvalidDataException("Respuesta USB demasiado grande.");
  using var root=JsonDocument.Parse(bytes);
  string body=root.RootElement.GetProperty("body").GetString()??"";
  var expected=Convert.FromHexString(Sign(key,"WINUSB_REPLY|"+nonce+"|"+Hash(body)));
  var proof=Convert.FromHexString(root.RootElement.GetProperty("proof").GetString()??"");
  // The proof is compared in fixed time.
  if(root.RootElement.GetProperty("nonce").GetString()!=nonce||!CryptographicOperations.FixedTimeEquals(expected,proof)) throw new IOException("El dispositivo no pasó la verificación DRARIZA USB.");
  // The caller must dispose the returned document. On a rejected reply it is disposed here before
  // throwing.
  var doc=JsonDocument.Parse(body);if(!doc.RootElement.GetProperty("ok").GetBoolean()){string error=doc.RootElement.TryGetProperty("error",out var err)?err.GetString()??"Error USB":"Petición USB rechazada";doc.Dispose();throw new IOException(error);}return doc;
 }
 static string Hash(string text)=>Convert.ToHexString(SHA256.HashData(Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
 static string Sign(byte[] key,string text)=>Convert.ToHexString(HMACSHA256.HashData(key,Encoding.UTF8.GetBytes(text))).ToLowerInvariant();
}
