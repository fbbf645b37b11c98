/*
 * Immutable record pairing a port Id with its display Name.
 */
namespace parcheo;
public sealed record UsbPixelPort(string Id,string Name);
