/*
 * Pairs a byte array of audio data with an extension string.
 */
namespace DorraTra.Platform.Audio;

public sealed record CompressedAudio(byte[] Data, string Extension);
