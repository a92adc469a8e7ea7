/*
 * Immutable records holding one camera JPEG frame or one timed block of live PCM audio.
 */
namespace SoloCamera.Windows;
#pragma warning disable IDE0130

public sealed record CameraFrame( byte[] Jpeg, int Rotation, long Sequence, DateTime At, long SourceUs = 0 );
public sealed record LiveAudioFrame( long Sequence, long SourceUs, int Rate, byte[] Pcm, DateTime At );
