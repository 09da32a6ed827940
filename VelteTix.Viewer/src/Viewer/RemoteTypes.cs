namespace VelteTix.Viewer;

/// What the Viewer presents to a ZALDEREN Server. WaitForDesktopOptions: the Server sends no frame before the first "options".
public sealed record Login(string Username, string Password, string Mode, int Version, string Authentication, bool CurrentCredentials,
    string Permit, string ViewerPublicKey, string? GrantId, bool WaitForDesktopOptions);

public sealed record MonitorInfo(string Name, int Width, int Height);

[Flags]
public enum AccessRights { None = 0, ScreenView = 1, ScreenControl = 2, Transfer = 4, Chat = 8, RemoteShell = 16, Voice = 32, Sas = 64, ClipboardSync = 128, Power = 256, Message = 512 }

public sealed record Welcome(MonitorInfo[] Monitors, AccessRights Rights, int DesktopSupportVersion);

/// Kind: move, button, wheel, key, text or release. X and Y are 0..1 of the frame; Code is the button, wheel delta or virtual key.
public sealed record InputEvent(string Kind, double X, double Y, int Code, bool Down = false, string? Text = null);

public sealed record DesktopOptions(int Monitor, int Quality, int Width, int FrameRate, bool Clipboard, int ColorBits, int Generation, bool Frames);

/// One frame message: Bytes are the deflated BGRA rows of the region (X, Y, RegionWidth, RegionHeight) of a Width x Height picture.
/// A key frame covers the whole picture and may change its size; a delta changes a region of the current picture.
public sealed record FrameInfo(long Sequence, bool KeyFrame, int Monitor, int Width, int Height, int X, int Y, int RegionWidth, int RegionHeight);

public sealed record AnnotationSurface(int Monitor, int Width, int Height)
{
    public static AnnotationSurface FromFrame(FrameInfo info) => new(info.Monitor, info.Width, info.Height);
}

public readonly record struct AnnotationPoint(float X, float Y);

public enum AnnotationKind { Ink, Text, Clear }

public sealed record DesktopAnnotation(AnnotationKind Kind, AnnotationSurface? Surface, AnnotationPoint[]? Points, string? Text);

public enum DesktopPrivacyMode { Off, InputPaused, PrivateDisplay }

public enum DesktopPrivacyNotice { None, PendingApproval, Rejected, Restored, Unavailable, Unsupported, Conflict }

public sealed record DesktopPrivacyRequest(DesktopPrivacyMode Mode);

public sealed record DesktopSupportState(DesktopPrivacyMode Mode, DesktopPrivacyNotice Notice, bool HasAnnotations);
