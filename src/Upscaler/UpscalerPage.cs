/*
 * Builds a settings page for the upscaler and keeps it in step with the running game. Register
 * adds the page's controls in order. Four of them are custom rows drawn here: a status card, a row
 * of five backend tiles, a row of quality tiles and a frame generation status line. Each custom
 * row attaches a Live component that re-runs a closure every quarter second of unscaled time, so
 * text, dot colour and tile looks follow Upscale's settings and state even when they change
 * elsewhere. Cards and tiles are plain Image and TextMeshPro objects anchored top-left. Their
 * backgrounds come from Shape, which draws each rounded-rectangle look once and caches it in a
 * shared dictionary.
 */
using System;
using System.Collections.Generic;
using BravilorCore;
using TMPro;
using UnityEngine;
using UnityEngine.UI;
using UnityEngine.EventSystems;

namespace BrileRio.Upscaler
{
    // The Mods > Upscaler page, drawn with BravilorCore's own look: a highlighted status card, a row of
    // backend cards and a row of quality cards.
    internal static class UpscalerPage
    {
        /// <summary>
        /// Compared against SystemInfo.graphicsDeviceVendorID to gate the DLSS model choice, the
        /// DLSS tile and the DirectX 11 case of the XeSS tile.
        /// </summary>
        const int VendorNvidia = 0x10DE, VendorIntel = 0x8086;

        /// <summary>
        /// Cache for BaseFps: the last rounded frame rate and the note built for it. -1 is never a
        /// multiple of 5, so the first call always builds the text.
        /// </summary>
        static int shownFps = -1;
        static string fpsText = "";

        /// <summary>
        /// Sprites made by Shape, keyed by pixel size, radius, colours and line width. Every row
        /// and tile shares this cache, so identical looks reuse one texture.
        /// </summary>
        static readonly Dictionary<string, Sprite> shapes = new Dictionary<string, Sprite>();

        public static void Register()
        {
            // Registers the page under Mods and also shows it in the vanilla Graphics tab.
            var page = RhSettings.AddPage("rr_upscaler", "Upscaler", "Mods", 109)
                .ShowInVanillaTab("Graphics");

            // The status card is drawn by BuildStatus, and its tip explains the three dot colours
            // it uses.
            page.Custom("Status", BuildStatus, Tips.Make(
                "What the upscaler is doing right now: the 3D view's resolution and the screen's.",
                null, null,
                "Green: running. Gold: starts when you're out in the world. Red: can't run here (it says why)."));
            page.Custom("Upscalers", BuildBackends);
            page.Custom("Quality modes", BuildQuality);

            // The closing condition needs the upscaler on, an NVIDIA vendor ID and a chosen mode
            // other than FSR, so the choice also shows with Auto on an NVIDIA card.
            page.Choice(Upscale.DlssModel, "DLSS model",
                Tips.Make("Which NVIDIA DLSS model rebuilds the picture.",
                    Tips.L("Transformer 2 (DLSS 4.5): the sharpest and steadiest in motion"),
                    Tips.L("Transformer models cost a little more on RTX 20 and 30 cards"), null),
                m => DlssModelName(m), m => DlssModelTip(m),
                () => On() && SystemInfo.graphicsDeviceVendorID == VendorNvidia && Upscale.Mode.Value != Upscale.Backend.FSR);
            // The condition holds when FSR is running, or when nothing runs yet and FSR is the
            // chosen mode. Auto therefore keeps it off until it actually resolves to FSR. The
            // label reads "off" below 0.5, so 0 shows "off" and 1 shows "1%".
            page.Slider(Upscale.Sharpness, "Sharpening",
                Tips.Make("Extra sharpening after FSR's upscale.",
                    Tips.L("Crisper edges and textures"),
                    Tips.L("Too high: grainy, halo-like edges"),
                    "DLSS 4 sharpens on its own, so this is off with DLSS."),
                0, 100, v => v < 0.5f ? "off" : $"{v:0}%",
                () => On() && (Upscale.Running == Upscale.Backend.FSR ||
                    (Upscale.Running == Upscale.Backend.Off && Upscale.Mode.Value == Upscale.Backend.FSR)), false);

            page.Heading("Frame generation");
            // The condition needs the upscaler on and DirectX 12. The HighEnd note applies to
            // every value other than Off.
            page.Choice(Upscale.FgType, "Frame generation",
                Tips.Make("Frames made between the real ones: motion looks smoother. It doesn't make the game respond faster.",
                    Tips.L("AMD 2x: any recent graphics card", "NVIDIA 2x: RTX 40 and 50"),
                    Tips.L("A little extra input delay (NVIDIA adds Reflex to keep it low)",
                           "Needs V-Sync off and DirectX 12"),
                    "Best when Valheim already runs at 60 FPS or more without it. NVIDIA modes start with Valheim: switching to or from them needs a restart."),
                FgName, FgTip, () => On() && Upscale.OnDx12, Upscale.FgCaps.Allowed)
                .HighEnd("Frame generation",
                    "It works best on an NVIDIA RTX 40/50 or AMD RX 7000 card already running at 60 FPS or more, with V-Sync off.",
                    v => (Upscale.FrameGenMode)v != Upscale.FrameGenMode.Off);
            // Only NVIDIA Dynamic uses a target, so the condition checks for that mode; the range
            // is 60 to 480.
            page.Slider(Upscale.FgTarget, "Dynamic target FPS",
                Tips.Make("NVIDIA Dynamic: the frame rate the multiplier aims for.",
                    Tips.L("Set it to your monitor's refresh rate"), null, null),
                60, 480, v => $"{v:0}", () => On() && Upscale.FgType.Value == Upscale.FrameGenMode.NVIDIADynamic, true);
            page.Custom("Frame generation status", BuildFgStatus, Tips.Make(
                "What frame generation is doing right now, and why when it waits or pauses.",
                null, null, "It pauses below about 50 real FPS and while Valheim isn't the active window."));

            page.Heading("Steady frame rate");
            // The condition is the upscaler on and DLSS not the running backend. Before anything
            // starts, Running isn't DLSS, so the toggle stays usable until DLSS actually runs.
            page.Toggle(Upscale.DynamicOn, "Dynamic resolution",
                Tips.Make("Holds your frame rate near the target: the 3D view gets slightly sharper or softer as needed, slowly.",
                    Tips.L("Steady frame rate in heavy scenes like big bases and storms"),
                    Tips.L("The picture softens a little at those moments"), "FSR only."),
                () => On() && Upscale.Running != Upscale.Backend.DLSS, false);
            // Same gate as the toggle above, plus the toggle itself must be on.
            page.Slider(Upscale.TargetFps, "Target FPS",
                Tips.Make("The frame rate dynamic resolution aims for.",
                    Tips.L("Higher: smoother"), Tips.L("Higher: the picture softens more often"), null),
                30, 240, v => $"{v:0}",
                () => On() && Upscale.DynamicOn.Value && Upscale.Running != Upscale.Backend.DLSS, true);
            // The text is chosen from Upscale.OnDx12 each time the lambda is called.
            page.Info(() => Upscale.OnDx12
                ? "Running on DirectX 12."
                : "Running on DirectX 11: NVIDIA DLSS works. AMD FSR and frame generation need DirectX 12: add -force-d3d12 to Valheim's launch options in Steam.");
        }

        /// <summary>
        /// True for any chosen mode other than Off, including Auto before it has resolved. Most
        /// enable conditions on the page start with it.
        /// </summary>
        static bool On() => Upscale.Mode.Value != Upscale.Backend.Off;

        /// <summary>
        /// Any value not listed falls through to "Automatic".
        /// </summary>
        static string DlssModelName(Upscale.DlssModelChoice m) => m switch
        {
            Upscale.DlssModelChoice.Transformer2 => "Transformer 2",
            Upscale.DlssModelChoice.Transformer => "Transformer",
            Upscale.DlssModelChoice.CNN => "CNN",
            _ => "Automatic",
        };

        static string DlssModelTip(Upscale.DlssModelChoice m) => m switch
        {
            Upscale.DlssModelChoice.Transformer2 =>
                "DLSS 4.5: the sharpest and steadiest picture, best in motion. Any RTX card; a little slower on RTX 20 and 30.",
            Upscale.DlssModelChoice.Transformer => "DLSS 4: sharp and steady. Any RTX card.",
            Upscale.DlssModelChoice.CNN => "DLSS 3: the fastest, softer in motion. Good on RTX 20 cards.",
            _ => "NVIDIA's own pick for this DLSS version.",
        };

        /// <summary>
        /// NVIDIA Dynamic isn't matched by name, so it is the value that falls through to the last
        /// arm.
        /// </summary>
        static string FgName(Upscale.FrameGenMode m) => m switch
        {
            Upscale.FrameGenMode.Off => "Off",
            Upscale.FrameGenMode.AMD => "AMD 2x",
            Upscale.FrameGenMode.NVIDIA2x => "NVIDIA 2x",
            Upscale.FrameGenMode.NVIDIA3x => "NVIDIA 3x",
            Upscale.FrameGenMode.NVIDIA4x => "NVIDIA 4x",
            Upscale.FrameGenMode.NVIDIA6x => "NVIDIA 6x",
            _ => "NVIDIA Dynamic",
        };

        static string FgTip(Upscale.FrameGenMode m) => m switch
        {
            Upscale.FrameGenMode.Off => "No made frames.",
            Upscale.FrameGenMode.AMD => "AMD FSR 3: one made frame per real one. Any recent graphics card.",
            Upscale.FrameGenMode.NVIDIA2x => "NVIDIA DLSS Frame Generation, one made frame per real one. RTX 40 and 50.",
            Upscale.FrameGenMode.NVIDIA3x => "Two made frames per real one. RTX 50.",
            Upscale.FrameGenMode.NVIDIA4x => "Three made frames per real one. RTX 50.",
            Upscale.FrameGenMode.NVIDIA6x => "Five made frames per real one. RTX 50 with the newest driver.",
            _ => "NVIDIA picks 2x to 6x as needed to hold the target FPS. RTX 50 with the newest driver.",
        };

        // A plain-English note with the real frame rate, so the user can see when generation is working
        // on smeared frames. Rounded to steps of 5 so it doesn't twitch, and reused while it stays the same.
        static string BaseFps()
        {
            // Rounds to the nearest multiple of 5. For 57.4 FPS: 57.4 / 5 = 11.48, rounded 11, so
            // 55 and the below-60 warning. For 62.6 FPS: 12.52 rounds to 13, so 65.
            int r = Mathf.RoundToInt(Upscale.RealFps / 5f) * 5;
            // A result in the same bucket as last time returns the cached string, so each
            // quarter-second tick doesn't build a new one.
            if (r == shownFps) return fpsText;
            shownFps = r;
            // The note starts with a space because it is appended to FrameGenStatus. A rounded
            // value of 0 or less (below about 2.5 FPS) gives an empty note.
            fpsText = r <= 0 ? ""
                : r < 60 ? $" Real frame rate about {r} FPS: below 60, made frames show more smearing. Lower the quality mode or the graphics settings first."
                : $" Real frame rate about {r} FPS.";
            return fpsText;
        }

        static float BuildFgStatus(RectTransform box, float w)
        {
            // A single muted line inset 6 on each side: x is 6 and the width is w - 12.
            var line = Label("FgStatus", box, 6f, -2f, w - 12f, 22f, "", 14f, RhTheme.Muted, false);
            var live = line.gameObject.AddComponent<Live>();
            // Order matters. Off wins first. NVIDIA modes then check the native state before the
            // upscaler switch, so a pending restart (state 0) or a failure (below 0, explained by
            // NvWhy) shows even with the upscaler off. Other cases go on to the upscaler check and
            // then FrameGenStatus with the real-FPS note, or the waiting message while
            // FrameGenStatus is empty.
            live.Tick = () =>
            {
                var mode = Upscale.FgType.Value;
                bool nvidia = Upscale.IsNvidia(mode);
                int sl = UpscalerNative.SlState();
                string t =
                    mode == Upscale.FrameGenMode.Off ? "Off." :
                    (nvidia && sl == 0) ? "Restart Valheim to start NVIDIA frame generation."
                    : (nvidia && sl < 0) ? NvWhy()
                    : !On() ? "Turn on the upscaler to use frame generation."
                    : Upscale.FrameGenStatus != "" ? Upscale.FrameGenStatus + BaseFps()
                    : "Starts when you're out in the world.";
                // Assigns only on change, so TextMeshPro doesn't regenerate the same text every
                // tick.
                if (line.text != t) line.text = t;
            };
            // Sets the text at build time instead of waiting for Live's first Update.
            live.Tick();
            // The height this row lays out.
            return 26f;
        }

        // Why NVIDIA frame generation can't run here, so the user knows what to do instead.
        static string NvWhy()
        {
            // Only the first out value, an error code, is used. Codes 6 and 1 get their own
            // advice; any other code is quoted in the message.
            UpscalerNative.SlStatus(out int error, out _, out _, out _, out _, out _);
            return error switch
            {
                6 => "This NVIDIA card or driver has no DLSS Frame Generation (RTX 40 or 50 and a recent driver); use AMD 2x instead.",
                1 => "NVIDIA frame generation needs an NVIDIA graphics card; use AMD 2x instead.",
                _ => $"NVIDIA frame generation couldn't start (code {error}); use AMD 2x instead.",
            };
        }

        static string Label()
        {
            // While nothing runs, the chosen mode is used instead, so the headline reads "Auto" or
            // "DLSS" before start. With Auto chosen and DLSS running this returns "Auto · DLSS";
            // with DLSS chosen it returns "DLSS".
            var running = Upscale.Running != Upscale.Backend.Off ? Upscale.Running : Upscale.Mode.Value;
            return Upscale.Mode.Value == Upscale.Backend.Auto && running != Upscale.Backend.Auto
                ? $"Auto · {running}"
                : running.ToString();
        }

        static float BuildStatus(RectTransform box, float w)
        {
            const float h = 76f;
            // Card background at 55% alpha with a 1-unit outline and a radius of 10.
            var card = Img("Card", box, 0f, 0f, w, h, Shape(w, h, 10f, Panel(0.55f), Line(0.55f), 1f));
            // A 12 by 12 circle (radius 6 is half its size) drawn white, so Image.color alone
            // tints it for each state.
            var dot = Img("Dot", card.rectTransform, 18f, -32f, 12f, 12f, Shape(12f, 12f, 6f, Color.white, Color.clear, 0f));
            // Headline and detail start at x 40 to clear the dot at x 18 (width 12), and stop 16
            // short of the right edge (40 + w - 56 = w - 16).
            var title = Label("Headline", card.rectTransform, 40f, -14f, w - 56f, 26f, "", 19f, RhTheme.Text, true);
            var sub = Label("Detail", card.rectTransform, 40f, -42f, w - 56f, 22f, "", 14f, RhTheme.Muted, false);

            var live = card.gameObject.AddComponent<Live>();
            // States are tested in order: Off (muted), then a non-empty Upscale.Status (red, can't
            // run), then not yet Active (gold, waiting), then running (green).
            live.Tick = () =>
            {
                string head, detail;
                Color dotColor;
                if (Upscale.Mode.Value == Upscale.Backend.Off)
                {
                    head = "Off";
                    detail = "The game renders exactly as vanilla.";
                    dotColor = RhTheme.Muted;
                }
                else if (Upscale.Status != "")
                {
                    head = "Can't run";
                    detail = Upscale.Status;
                    dotColor = new Color(0.86f, 0.42f, 0.36f);
                }
                else if (!Upscale.Active)
                {
                    // Same headline as the running state, so picking a backend or quality level
                    // updates it before anything starts.
                    head = Label() + " · " + Name(Upscale.Level.Value);
                    detail = "Starts when you're out in the world.";
                    dotColor = RhTheme.Gold;
                }
                else
                {
                    head = Label() + " · " + Name(Upscale.Level.Value);
                    // A non-empty Fallback is appended in brackets after two spaces.
                    if (Upscale.Fallback != "") head += "  (" + Upscale.Fallback + ")";
                    // A RenderW of 0 or less shows "Starting…". Otherwise the line reads, for
                    // example, "3D view 1280 × 720 → 2560 × 1440", with the right-hand size taken
                    // from Screen.
                    detail = Upscale.RenderW > 0
                        ? $"3D view {Upscale.RenderW} × {Upscale.RenderH}  →  {Screen.width} × {Screen.height}. " +
                          "The interface stays at full resolution."
                        : "Starting…";
                    dotColor = new Color(0.45f, 0.80f, 0.50f);
                }
                // Each property is written only when it differs, so an unchanged tick touches
                // nothing.
                if (title.text != head) title.text = head;
                if (sub.text != detail) sub.text = detail;
                if (dot.color != dotColor) dot.color = dotColor;
            };
            live.Tick();
            return h;
        }

        static float BuildBackends(RectTransform box, float w)
        {
            const float h = 74f, gap = 10f;
            // Five tiles with four gaps. At w = 600, tile = (600 - 40) / 5 = 112, placed at x 0,
            // 122, 244, 366 and 488.
            float tile = (w - gap * 4f) / 5f;

            var tiles = new List<Tile>();
            // Off and Auto pass no enabled check, which both Restyle and the click handler treat
            // as always enabled.
            tiles.Add(MakeTile(box, 0f, tile, h, "Off",
                "Vanilla rendering",
                () => Upscale.Mode.Value == Upscale.Backend.Off,
                () => Upscale.Mode.Value = Upscale.Backend.Off,
                null, false,
                Tips.Make("The game renders exactly as vanilla.", null, null,
                          "Pick Auto, DLSS, FSR or XeSS for more FPS.")));
            tiles.Add(MakeTile(box, tile + gap, tile, h, "Auto", "Best for your card",
                () => Upscale.Mode.Value == Upscale.Backend.Auto,
                () => Upscale.Mode.Value = Upscale.Backend.Auto, null, false,
                Tips.Make("Picks the best upscaler for your graphics card: DLSS on NVIDIA RTX, XeSS on Intel, FSR everywhere else.",
                    Tips.L("Much higher FPS with a sharp picture"), null,
                    "DLSS runs on DirectX 11 and 12; FSR and XeSS (on cards other than Intel Arc) need DirectX 12 (-force-d3d12 in Steam).")));
            // Enabled only on DirectX 12 with the native FSR ready.
            tiles.Add(MakeTile(box, (tile + gap) * 2f, tile, h, "FSR", "AMD FSR · any GPU",
                () => Upscale.Mode.Value == Upscale.Backend.FSR,
                () => Upscale.Mode.Value = Upscale.Backend.FSR, () => Upscale.OnDx12 && UpscalerNative.FsrReady, false,
                Tips.Make("AMD FSR (FSR 4 on Radeon RX 9000, FSR 3 elsewhere): renders the 3D view smaller and rebuilds a sharp full-resolution picture. Needs DirectX 12 (-force-d3d12 in Steam).",
                    Tips.L("Much higher FPS", "Works on any graphics card"),
                    Tips.L("Slightly softer than DLSS in motion"),
                    "The interface always stays at full resolution.")));
            // Needs an NVIDIA vendor ID, the DLSS file and a DlssState other than 0. DirectX 12
            // isn't required.
            tiles.Add(MakeTile(box, (tile + gap) * 3f, tile, h, "DLSS", "NVIDIA RTX · DLSS 4",
                () => Upscale.Mode.Value == Upscale.Backend.DLSS,
                () => Upscale.Mode.Value = Upscale.Backend.DLSS,
                () => SystemInfo.graphicsDeviceVendorID == VendorNvidia && UpscalerNative.DlssFile && UpscalerNative.DlssState != 0, false,
                Tips.Make("NVIDIA DLSS 4: AI upscaling of the 3D view to a sharp full-resolution picture. Runs on DirectX 11 and 12.",
                    Tips.L("Much higher FPS", "The sharpest, steadiest picture in motion"),
                    Tips.L("Needs an NVIDIA RTX graphics card"),
                    "Greyed out when this graphics card or driver can't run it.")));
            // On DirectX 12, XeSS 12 readiness alone decides. On DirectX 11, the card must also
            // report the Intel vendor ID.
            tiles.Add(MakeTile(box, (tile + gap) * 4f, tile, h, "XeSS", "Intel XeSS · any GPU",
                () => Upscale.Mode.Value == Upscale.Backend.XeSS,
                () => Upscale.Mode.Value = Upscale.Backend.XeSS,
                () => Upscale.OnDx12
                    ? UpscalerNative.Xess12Ready
                    : UpscalerNative.Xess11Ready && SystemInfo.graphicsDeviceVendorID == VendorIntel, false,
                Tips.Make("Intel XeSS: AI upscaling of the 3D view to a sharp full-resolution picture.",
                    Tips.L("Much higher FPS", "Works on any graphics card on DirectX 12; best on Intel Arc"),
                    Tips.L("On DirectX 11 it needs an Intel Arc card"), null)));
            // One Live restyles all five tiles each tick, so a mode changed elsewhere, or a tile
            // becoming unavailable, shows up here.
            Watch(box, tiles);
            return h;
        }

        /// <summary>
        /// Native is named by backend. It reads "DLAA" when DLSS runs, or when nothing runs and
        /// DLSS is chosen. It reads "Native AA" otherwise, for example with FSR running or Auto
        /// chosen before it starts. UltraPerformance gets a space; other levels use their enum
        /// name.
        /// </summary>
        static string Name(Upscale.Quality q) => q switch
        {
            Upscale.Quality.Native when Upscale.Running != Upscale.Backend.DLSS
                && (Upscale.Running != Upscale.Backend.Off || Upscale.Mode.Value != Upscale.Backend.DLSS) => "Native AA",
            Upscale.Quality.Native => "DLAA",
            Upscale.Quality.UltraPerformance => "Ultra Performance",
            _ => q.ToString(),
        };

        static string QualityTip(Upscale.Quality q) => q switch
        {
            Upscale.Quality.Native => Tips.Make(
                "Full resolution with the upscaler's anti-aliasing: DLAA with DLSS, native anti-aliasing with FSR.",
                Tips.L("The sharpest, cleanest picture: no jagged or shimmering edges"),
                Tips.L("No FPS gain (a little slower than the game's own anti-aliasing)"),
                "For when you have FPS to spare."),
            Upscale.Quality.Quality => Tips.Make("Renders the 3D view at 67% per side.",
                Tips.L("About 1.5 to 1.7 times the FPS"), Tips.L("Barely softer than native"), null),
            Upscale.Quality.Balanced => Tips.Make("Renders the 3D view at 59% per side.",
                Tips.L("About 1.7 to 2 times the FPS"), Tips.L("A little softer"), null),
            Upscale.Quality.Performance => Tips.Make("Renders the 3D view at 50% per side.",
                Tips.L("About 2 to 2.5 times the FPS"), Tips.L("Softer, mostly on distant detail"), "Good for 4K screens."),
            _ => Tips.Make("Renders the 3D view at 33% per side.",
                Tips.L("The most FPS"), Tips.L("Clearly softer"), "For 4K screens on weaker graphics cards."),
        };

        /// <summary>
        /// Quality row order, left to right; its length also sets the tile width.
        /// </summary>
        static readonly Upscale.Quality[] Levels = { Upscale.Quality.Native, Upscale.Quality.Quality,
            Upscale.Quality.Balanced, Upscale.Quality.Performance, Upscale.Quality.UltraPerformance };

        static float BuildQuality(RectTransform box, float w)
        {
            const float h = 54f, gap = 8f;
            // Five tiles and four gaps of 8. At w = 600, tile = (600 - 32) / 5 = 113.6.
            float tile = (w - gap * (Levels.Length - 1)) / Levels.Length;
            var tiles = new List<Tile>();
            for (int i = 0; i < Levels.Length; i++)
            {
                // Copied into a per-iteration local so each lambda captures its own level, not the
                // shared loop index.
                var q = Levels[i];
                // Other levels show 100 divided by Upscale.Ratio, rounded: a ratio of 2 gives "50%
                // per side", and 1.5 gives "67% per side".
                string sub = q == Upscale.Quality.Native ? "100% · DLAA" : $"{Mathf.RoundToInt(100f / Upscale.Ratio(q))}% per side";
                // The Native tile keeps the fixed title "Native", because Name(Native) changes
                // with the backend but is read only once here. Every quality tile is greyed out
                // while the upscaler is Off.
                tiles.Add(MakeTile(box, i * (tile + gap), tile, h,
                    q == Upscale.Quality.Native ? "Native" : Name(q), sub,
                    () => Upscale.Level.Value == q, () => Upscale.Level.Value = q, () => On(),
                    pill: true, tip: QualityTip(q)));
            }
            Watch(box, tiles);
            return h;
        }

        static Tile MakeTile(RectTransform parent, float x, float w, float h, string title, string sub,
            Func<bool> selected, Action pick, Func<bool> enabled, bool pill = false, string tip = null)
        {
            // Back is the tile's Image and click target. Its CanvasGroup fades and blocks the
            // title and subtitle along with it.
            var t = new Tile { W = w, H = h, Pill = pill, Selected = selected, Enabled = enabled };
            t.Back = Img(title, parent, x, 0f, w, h, null);
            t.Group = t.Back.gameObject.AddComponent<CanvasGroup>();
            // Pills pad by half their height so text clears the round ends: a height of 54 gives
            // 27.
            float pad = pill ? h / 2f : 14f;
            var align = pill ? TextAlignmentOptions.Center : TextAlignmentOptions.Left;
            t.Title = Label("Title", t.Back.rectTransform, pad, pill ? -8f : -14f, w - pad * 2f, 22f, title,
                pill ? 16f : 18f, RhTheme.Text, true, align);
            t.Sub = Label("Sub", t.Back.rectTransform, pad, pill ? -29f : -40f, w - pad * 2f, 18f, sub,
                12.5f, RhTheme.Muted, false, align);
            if (pick != null)
            {
                // Transition is None because Restyle draws every state; the Button only supplies
                // clicks.
                var button = t.Back.gameObject.AddComponent<Button>();
                button.transition = Selectable.Transition.None;
                button.targetGraphic = t.Back;
                // Enabled is checked again at click time, because tiles are restyled at most every
                // quarter second and a click can land on a tile that has just become unavailable.
                button.onClick.AddListener(() =>
                {
                    if (t.Enabled == null || t.Enabled()) pick();
                });
                // Hover, and keyboard or controller selection through HoverLook, sets Hover and
                // restyles at once rather than on the next tick.
                t.Back.gameObject.AddComponent<HoverLook>().Changed = on =>
                {
                    t.Hover = on;
                    t.Restyle();
                };
            }
            else
            {
                // A tile with no action always draws as disabled.
                t.Enabled = () => false;
            }
            if (tip != null)
                RhVanillaTab.AddTooltip(t.Back.gameObject, title == "Native" ? "Native (DLAA)" : title, tip);
            // Forced, so the first style is applied regardless of Shown.
            t.Restyle(true);
            return t;
        }

        static void Watch(RectTransform box, List<Tile> tiles)
        {
            // Restyle returns early when nothing changed, so running it on every tile each tick
            // costs little.
            box.gameObject.AddComponent<Live>().Tick = () =>
            {
                foreach (var t in tiles) t.Restyle();
            };
        }

        /// <summary>
        /// The same colour with only the alpha replaced.
        /// </summary>
        static Color Tint(Color c, float a) => new Color(c.r, c.g, c.b, a);

        static Color Panel(float a)
        {
            var p = RhTheme.Panel;
            // The theme panel colour lifted slightly, blue a little more, each channel capped at
            // 1, with the given alpha.
            return new Color(Mathf.Min(1f, p.r + 0.04f), Mathf.Min(1f, p.g + 0.04f), Mathf.Min(1f, p.b + 0.05f), a);
        }

        static Color Line(float a)
        {
            var g = RhTheme.Gold;
            // A darker, warmer gold for outlines: red keeps the most, blue the least.
            return new Color(g.r * 0.62f, g.g * 0.52f, g.b * 0.4f, a);
        }

        static Image Img(string name, RectTransform parent, float x, float y, float w, float h, Sprite s)
        {
            // Anchor and pivot sit at the parent's top-left, so x runs right and negative y runs
            // down. The size is fixed, not stretched.
            var go = new GameObject(name, typeof(RectTransform), typeof(Image));
            var rt = (RectTransform)go.transform;
            rt.SetParent(parent, false);
            var topLeft = new Vector2(0f, 1f);
            rt.pivot = topLeft;
            rt.anchorMin = rt.anchorMax = topLeft;
            rt.anchoredPosition = new Vector2(x, y);
            rt.sizeDelta = new Vector2(w, h);
            var img = go.GetComponent<Image>();
            img.sprite = s;
            img.type = Image.Type.Simple;
            // A raycast target, so the tile's Button receives clicks.
            img.raycastTarget = true;
            return img;
        }

        static TMP_Text Label(string name, RectTransform parent, float x, float y, float w, float h, string text,
            float size, Color color, bool heading, TextAlignmentOptions align = TextAlignmentOptions.Left)
        {
            var go = new GameObject(name, typeof(RectTransform));
            var rt = (RectTransform)go.transform;
            rt.SetParent(parent, false);
            var topLeft = new Vector2(0f, 1f);
            rt.pivot = topLeft;
            rt.anchorMin = rt.anchorMax = topLeft;
            rt.anchoredPosition = new Vector2(x, y);
            rt.sizeDelta = new Vector2(w, h);
            var label = go.AddComponent<TextMeshProUGUI>();
            var font = heading ? RhTheme.HeadingFont : RhTheme.BodyFont;
            if (font != null) label.font = font;
            label.text = text;
            label.fontSize = size;
            label.color = color;
            // Only horizontal alignment is taken from align; text always sits at the top of its
            // box.
            label.alignment = align == TextAlignmentOptions.Center ? TextAlignmentOptions.Top : TextAlignmentOptions.TopLeft;
            label.textWrappingMode = TextWrappingModes.NoWrap;
            label.overflowMode = TextOverflowModes.Ellipsis;
            // Long text shrinks from size down to 70% of it, but not below 10, and then ends in an
            // ellipsis. A size of 19 can shrink to 13.3; 12.5 only to 10.
            label.enableAutoSizing = true;
            label.fontSizeMax = size;
            label.fontSizeMin = Mathf.Max(10f, size * 0.7f);
            // Labels ignore raycasts, so clicks reach the Image under them.
            label.raycastTarget = false;
            return label;
        }

        // A rounded rectangle with an optional outline, drawn at twice the size and cached by its looks.
        static Sprite Shape(float w, float h, float radius, Color fill, Color line, float lineW)
        {
            // Pixel size, at least 2 each way: a 112 by 74 tile gives 224 by 148.
            int pw = Mathf.Max(2, Mathf.RoundToInt(w * 2f));
            int ph = Mathf.Max(2, Mathf.RoundToInt(h * 2f));
            // Any change in size, radius, colours or line width makes a new key and so a new
            // sprite.
            string key = $"{pw}x{ph}/{radius}/{fill}/{line}/{lineW}";
            // The null test also catches a sprite Unity has destroyed, which is then rebuilt.
            if (shapes.TryGetValue(key, out var cached) && cached != null) return cached;

            // Radius in pixels, capped at half the shorter side. Radius 10 in a 148-pixel-high
            // texture gives 20. A pill of height 54 asks for 54 and gets 54, a full half-circle
            // end.
            float r = Mathf.Min(radius * 2f, Mathf.Min(pw, ph) / 2f);
            float border = lineW * 2f;
            var tex = new Texture2D(pw, ph, TextureFormat.RGBA32, false)
            {
                wrapMode = TextureWrapMode.Clamp,
                filterMode = FilterMode.Bilinear,
                name = "rr_upscaler_shape",
            };
            var pixels = new Color32[pw * ph];
            for (int py = 0; py < ph; py++)
            {
                for (int px = 0; px < pw; px++)
                {
                    // dx and dy are how far the pixel lies past an inner rectangle shrunk by r.
                    // dist is the signed distance to the rounded edge, negative inside.
                    float dx = Mathf.Abs(px + 0.5f - pw / 2f) - (pw / 2f - r);
                    float dy = Mathf.Abs(py + 0.5f - ph / 2f) - (ph / 2f - r);
                    float dist = Mathf.Sqrt(Mathf.Max(dx, 0f) * Mathf.Max(dx, 0f) + Mathf.Max(dy, 0f) * Mathf.Max(dy, 0f))
                        + Mathf.Min(Mathf.Max(dx, dy), 0f) - r;
                    // Coverage fades over one pixel across the edge for anti-aliasing: dist of
                    // -0.5 or less is full, and +0.5 or more is empty.
                    float cover = Mathf.Clamp01(0.5f - dist);
                    // The outline weight ramps in from border + 0.5 pixels inside the edge. With
                    // lineW 1 (border 2), dist -3 gives 0 (fill), -2 gives 0.5, and -1.5 or beyond
                    // gives 1.
                    float edge = border > 0f ? Mathf.Clamp01(dist + border + 0.5f) : 0f;
                    // A clear line colour leaves the fill unchanged. Otherwise both colour and
                    // alpha blend toward the line by edge.
                    Color c = Color.Lerp(fill, line, edge * line.a > 0f ? edge : 0f);
                    if (edge > 0f && line.a > 0f) c.a = Mathf.Lerp(fill.a, line.a, edge);
                    // Applied last, so the outer anti-aliasing covers both fill and outline.
                    c.a *= cover;
                    pixels[py * pw + px] = c;
                }
            }
            tex.SetPixels32(pixels);
            // No mipmaps, and the CPU copy of the pixels is released.
            tex.Apply(false, true);
            // Pivot at the centre, 200 pixels per unit.
            var sprite = Sprite.Create(tex, new Rect(0f, 0f, pw, ph), new Vector2(0.5f, 0.5f), 200f);
            shapes[key] = sprite;
            return sprite;
        }

        /// <summary>
        /// One clickable card or pill, plus the closures that decide its look; Restyle redraws it
        /// from the current state.
        /// </summary>
        sealed class Tile
        {
            public Image Back;
            public TMP_Text Title, Sub;
            public CanvasGroup Group;
            public Func<bool> Selected, Enabled;
            public float W, H;
            public bool Pill;
            public bool Hover;
            /// <summary>
            /// Bit key of the last drawn state; -1 matches none.
            /// </summary>
            public int Shown = -1;

            public void Restyle(bool force = false)
            {
                bool en = Enabled == null || Enabled();
                bool sel = Selected();
                // Bits are 1 for enabled, 2 for selected and 4 for hovered. Enabled and selected
                // gives 3, so a later tick that also gives 3 returns early.
                int key = (en ? 1 : 0) | (sel ? 2 : 0) | (Hover ? 4 : 0);
                if (!force && key == Shown) return;
                Shown = key;

                float radius = Pill ? H / 2f : 10f;
                // Selected beats hover. A selected tile gets a 9% gold tint and a 2-unit gold
                // outline. Hover on an enabled tile gives 7%. Otherwise the panel colour at 35% is
                // used.
                Color fill = sel ? Tint(RhTheme.Gold, 0.09f) : Hover && en ? Tint(RhTheme.Gold, 0.07f) : Panel(0.35f);
                Color line = sel ? RhTheme.Gold : Hover && en ? Line(0.9f) : Line(0.5f);
                Back.sprite = Shape(W, H, radius, fill, line, sel ? 2f : 1f);
                Title.color = sel ? RhTheme.Gold : RhTheme.Text;
                Sub.color = sel ? RhTheme.Text : RhTheme.Muted;
                // Disabled tiles fade to 40% and stop taking input through the CanvasGroup.
                Group.alpha = en ? 1f : 0.4f;
                Group.interactable = en;
            }
        }

        /// <summary>
        /// Runs Tick at most every 0.25 s of unscaled time, so rows keep updating while the game's
        /// time scale is 0. next starts at 0, so the first Update runs it.
        /// </summary>
        sealed class Live : MonoBehaviour
        {
            public Action Tick;
            float next;
            void Update()
            {
                if (Time.unscaledTime < next) return;
                next = Time.unscaledTime + 0.25f;
                // Exceptions from Tick are caught and dropped, so later ticks still run.
                try { Tick?.Invoke(); } catch { }
            }
        }

        /// <summary>
        /// Maps pointer enter and exit, and selection by keyboard or controller, to one hover flag.
        /// </summary>
        sealed class HoverLook : MonoBehaviour, IPointerEnterHandler, IPointerExitHandler, ISelectHandler, IDeselectHandler
        {
            public Action<bool> Changed;
            public void OnPointerEnter(PointerEventData e) => Changed?.Invoke(true);
            public void OnPointerExit(PointerEventData e) => Changed?.Invoke(false);
            public void OnSelect(BaseEventData e) => Changed?.Invoke(true);
            public void OnDeselect(BaseEventData e) => Changed?.Invoke(false);
        }
    }
}
