// Stand-in for the FlashCap camera library, which the package registry here does not serve
// (and a camera is a device this machine does not have). It holds only the members that
// Seldazo.App's CameraScanWindow calls, and it finds no camera: CaptureDevices lists none, so
// the window shows its "no camera" state. The device-side types are abstract because nothing
// here opens a device.

namespace FlashCap;

/// <summary>The cameras attached to the machine.</summary>
public sealed class CaptureDevices
{
    /// <summary>One descriptor per camera; this stand-in finds none.</summary>
    public IEnumerable<CaptureDeviceDescriptor> EnumerateDescriptors() => [];
}

/// <summary>A camera found by <see cref="CaptureDevices"/>, with the video modes it offers.</summary>
public abstract class CaptureDeviceDescriptor
{
    public abstract string Name { get; }

    public abstract VideoCharacteristics[] Characteristics { get; }

    /// <summary>Opens the camera in the given mode; each frame is handed to <paramref name="frameArrived"/>
    /// on the capture thread once the device is started.</summary>
    public abstract Task<CaptureDevice> OpenAsync(VideoCharacteristics characteristics, Action<PixelBufferScope> frameArrived);
}

/// <summary>An opened camera.</summary>
public abstract class CaptureDevice : IDisposable
{
    public abstract Task StartAsync();

    public abstract Task StopAsync();

    public abstract void Dispose();
}

/// <summary>One video mode: pixel format, size and frame rate.</summary>
public sealed record VideoCharacteristics(PixelFormats PixelFormat, int Width, int Height, Fraction FramesPerSecond)
{
    public override string ToString() => $"{Width}x{Height} [{PixelFormat}, {FramesPerSecond}fps]";
}

/// <summary>A frame rate as a fraction (30000/1001 for 29.97).</summary>
public readonly record struct Fraction(int Numerator, int Denominator)
{
    public override string ToString() => Denominator == 1 ? $"{Numerator}" : $"{Numerator}/{Denominator}";
}

/// <summary>A camera mode's pixel format: only <see cref="Unknown"/>, the one the program names; this
/// stand-in lists no camera, so no mode and no other format ever appears.</summary>
public enum PixelFormats { Unknown }

/// <summary>A frame handed to the frame callback, valid only while the callback runs.</summary>
public abstract class PixelBufferScope
{
    public abstract PixelBuffer Buffer { get; }
}

/// <summary>The image of one frame.</summary>
public abstract class PixelBuffer
{
    /// <summary>The frame as encoded image bytes, in a new array the caller keeps.</summary>
    public abstract byte[] ExtractImage();
}
