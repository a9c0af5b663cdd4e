/*
 * Carries one speech piece's samples and the absolute index of its first sample.
 */
namespace Ralsavex.Core.Transcription;
public sealed record GigaAmSpeechPiece(long StartSample, float[] Samples);
