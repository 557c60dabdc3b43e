/*
 * Carries a video's frame size, sample aspect ratio and rotation flag.
 */
namespace PrilaTra;

internal readonly record struct VideoSource(uint Width, uint Height, uint SarNum, uint SarDen, bool Rotated);
