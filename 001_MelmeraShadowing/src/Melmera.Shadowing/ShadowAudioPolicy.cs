namespace Melmera.Shadowing;

//  Pure capture-side decision: audio is captured only while control is
//  granted and the viewer explicitly asked for it.
public static class ShadowAudioPolicy
{
    /// <summary>
    /// A null wish counts as no. Only an explicit true enables capture, and only while control is
    /// granted.
    /// </summary>
    public static bool ShouldCapture(bool controlGranted, bool? viewerWish) => controlGranted && viewerWish == true;
}
