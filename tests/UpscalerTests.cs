/*
 * Drives the upscaler, its settings page, adaptive resolution and the frame-rate overlay on a
 * client through Host.Run and Frames. With no graphics device reaching the upscaler, Upscale
 * reports why it stays idle. WithBackend sets a Direct3D 12 device and turns on
 * UpscalerNative.FsrReady so that FSR can start, then restores both even if the body throws.
 * Settings are changed by assigning config values in the middle of a run and then stepping frames,
 * so the plug-in picks up the change.
 */
using System.IO;
using System.Linq;
using BravilorCore;
using BrileRio;
using BrileRio.Upscaler;
using StandIn;
using UnityEngine;
using Xunit;
using static Client;

/// <summary>The upscaler job: Upscale, its page, adaptive resolution and the FPS counter, in the host on a client.</summary>
public class UpscalerTests
{
    [Fact]
    public void UpscaleSaysWhyNothingRunsAndAServerKeepsOnlyItsSettings()
    {
        string game = Game("upscale");
        Host.Run("--dir", game, "--frames", "40");
        Assert.NotNull(Host.Manager.GetComponent<Upscale>());
        Assert.StartsWith("No Direct3D 11 or 12 device reached the upscaler plug-in", Upscale.Status);
        Assert.False(Upscale.Active);
        Assert.Equal(Upscale.Backend.Off, Upscale.Running);
        // A tolerance of one frame per second either side of 60 is allowed.
        Assert.InRange(Upscale.RealFps, 59f, 61f);

        Upscale.Mode.Value = Upscale.Backend.Off;
        Frames(30);
        // Once the mode is Off, the status is cleared to an empty string instead of keeping the
        // earlier reason.
        Assert.Equal("", Upscale.Status);

        // A server start on the same folder adds no Upscale component, yet the [Upscaler] section
        // and its values remain in the config file.
        Host.Run("--dir", game, "--frames", "3", "--server");
        Assert.Null(Host.Manager.GetComponent<Upscale>());
        string cfg = File.ReadAllText(Path.Combine(game, "BepInEx", "config", "welnelix.brilerio.cfg"));
        Assert.Contains("[Upscaler]", cfg);
        Assert.Contains("Quality mode = Quality", cfg);
        Assert.Contains("Dynamic target FPS = 120", cfg);
    }

    [Fact]
    public void UpscalerPageListsItsRowsWithTheirActiveState()
    {
        Host.Run("--dir", Game("page"), "--frames", "40");
        var page = RhSettings.Find("rr_upscaler");
        var text = page.Describe();
        Assert.Contains("Toggle \"Dynamic resolution\" [Upscaler.Dynamic resolution] = off", text);
        // Each listing line holds the kind, the quoted label, [section.key] and the value. A
        // Choice adds its options in braces, and "(inactive)" is added when the row's gate is off.
        Assert.Contains("Choice \"Frame generation\" [Upscaler.Frame generation] = Off {Off | AMD 2x} (inactive)", text);
        Assert.Contains("Info \"\" = Running on DirectX 11", text);
        Assert.True(page.Rows.Single(r => r.Label == "Dynamic resolution").Active);

        // The row's Active flag follows Mode at once: no frames are stepped between the change and
        // the check.
        Upscale.Mode.Value = Upscale.Backend.Off;
        Assert.False(page.Rows.Single(r => r.Label == "Dynamic resolution").Active);
    }

    /// <summary>Runs body with FSR reported ready on a Direct3D 12 device, as a working renderer library would.</summary>
    static void WithBackend(System.Action body)
    {
        // The device type is saved here so the finally block can put it back. FsrReady is reset
        // there, so later tests see no backend.
        var device = SystemInfo.graphicsDeviceType;
        // FsrReady is set by reflection with a null target, which works only if it is a static
        // property with a setter.
        var fsr = typeof(UpscalerNative).GetProperty(nameof(UpscalerNative.FsrReady));
        SystemInfo.graphicsDeviceType = UnityEngine.Rendering.GraphicsDeviceType.Direct3D12;
        fsr.SetValue(null, true);
        try { body(); }
        finally { SystemInfo.graphicsDeviceType = device; fsr.SetValue(null, false); }
    }

    [Fact]
    public void MipBiasSharpensTheGamesTexturesWhileABackendRunsButNotTheWeatherModsOwn()
    {
        Host.Run("--dir", Game("mipbias"), "--frames", "40", "--mods");
        var paint = Heightmap.FindHeightmap(Vector3.zero).m_paintMask;
        // The weather mod's own cloud texture, used to check that the bias leaves textures owned
        // by that mod alone.
        var clouds = Host.Manager.GetComponent<WeatherOverhaul.Plugin>().Texture("clouds");
        Assert.Equal(0f, paint.mipMapBias);
        WithBackend(() =>
        {
            // Forty frames give FSR time to start on the Direct3D 12 device that WithBackend set,
            // before the bias is checked.
            Frames(40);
            Assert.Equal(Upscale.Backend.FSR, Upscale.Running);
            Assert.Equal(-0.585f, paint.mipMapBias, 0.001f);
            Assert.Equal(0f, clouds.mipMapBias);
            // Turning the mode off must set the paint mask's bias back to zero while the backend
            // is still reported ready.
            Upscale.Mode.Value = Upscale.Backend.Off;
            Frames(40);
            Assert.Equal(0f, paint.mipMapBias);
        });
    }

    [Fact]
    public void AdaptiveResLowersOnSlowFramesAndHandsTheGamesHeightToTheUpscaler()
    {
        Host.Run("--dir", Game("adaptive"), "--frames", "3");
        AdaptiveRes.On.Value = true;
        // Frames of 1/30 s are slower than the target, so adaptive resolution lowers its scale and
        // the game's render height drops below 1080.
        Frames(60, 1f / 30f);
        Assert.True(AdaptiveRes.Scale < 0.95f);
        Assert.True(UpscaledFrameBuffer.m_targetResolutionVertical < 1080);

        // AdaptiveRes stays off while the upscaler runs, which takes the height over once the game's is back.
        WithBackend(() =>
        {
            // With the backend running, AdaptiveRes holds its scale at 1 and the upscaler sets the
            // render height to 720.
            Frames(40, 1f / 30f);
            Assert.Equal(1f, AdaptiveRes.Scale);
            Assert.Equal(720u, UpscaledFrameBuffer.m_targetResolutionVertical);
            AdaptiveRes.On.Value = false;
            Upscale.Mode.Value = Upscale.Backend.Off;
            Frames(40, 1f / 30f);
        });
        // After WithBackend has restored the device and the modes are off, the render height is
        // back at 1080.
        Assert.Equal(1080u, UpscaledFrameBuffer.m_targetResolutionVertical);
    }

    [Fact]
    public void BigFpsDrawsItsRateAndMode()
    {
        Host.Run("--dir", Game("bigfps"), "--frames", "3");
        BigFps.On.Value = true;
        Frames(40);
        // StandInLoop.Drawn collects the text drawn on screen. The overlay must show both the rate
        // and the rendering mode.
        Assert.Contains("60 FPS", StandInLoop.Drawn);
        Assert.Contains("Vanilla rendering", StandInLoop.Drawn);
    }
}
