/*
 * Builds the mod's performance settings page from a BepInEx config file whose entries are already
 * bound. Register creates the page, then goes heading by heading, adding a toggle, slider or
 * choice row with a tooltip from Tips.Make for each setting. The row helpers never bind anything;
 * they look an entry up by section and key and quietly skip the row when no entry exists.
 * Dependent rows get an active delegate, mostly from Active, that reports whether the row is
 * usable. The section and key strings here must match the strings passed to each module's Bind
 * call, or the row disappears without an error.
 */
using BepInEx.Configuration;

namespace BrileRio;

/// <summary>
/// Builds the settings page for BrileRio, also shown in the game's Graphics
/// tab. Every toggle and number gets a row with its tooltip on hover.
/// </summary>
public static class PerfSettings
{
    /// <summary>
    /// Must run after the Init methods that bind these entries, such as PhysicsCap.Init and
    /// Preset.Init, because a row whose key is not yet bound is skipped without any error.
    /// </summary>
    public static void Register(ConfigFile cfg)
    {
        // Label formatter shared by the distance sliders. The "0" format rounds to a whole number,
        // so 62.6 shows as "63 m" and 30 shows as "30 m".
        string M(float v)
        {
            return $"{v:0} m";
        }

        RuneheimCore.RhServer.Watch(cfg);
        // The local helper functions below capture p. C# requires p to be definitely assigned
        // before the first helper call, so this line must stay ahead of every Toggle, Slider and
        // Choice call.
        var p = RuneheimCore.RhSettings.AddPage("rh_performance", "BrileRio", "Mods", 110)
                     .ShowInVanillaTab("Graphics");
        p.Info("The Graphics preset at the top also sets these and the upscaler (Custom leaves them as they are). " +
               "Hover a setting for what it does.");

        // Headings only group rows on screen. The config sections behind the rows can differ:
        // "Graphics", "Native systems" and "Effects" entries appear under other headings.
        p.Heading("Presets");
        // This entry is bound by Preset.Init. Turning it on runs Preset.Apply, which writes the
        // low-spec values and then sets this entry back to false, so the row switches itself off
        // again.
        Toggle("Presets", "Apply low-spec preset", "Apply the low-spec preset",
                           tip: Tips.Make(
            "Turns on the settings that help weaker PCs most, at once.",
            gain: Tips.L("Much higher FPS on low-end PCs"),
            cost: Tips.L("Some distant detail and effects are reduced"),
            otherwise: "Flips back off by itself; change anything afterwards as you like."));

        p.Heading("Loading");
        // Looked up directly instead of through a helper because it is an enum entry shown as a
        // choice list. The null check skips the row when this key has not been bound.
        var pre = Entry<Preload.Mode>("Loading", "Preload locations and dungeons (mode)");
        if (pre != null)
            p.Choice<Preload.Mode>(pre, "Preload locations and dungeons",
                tip: Tips.Make(
                    "Loads dungeons, traders and ruins before you reach them.",
                    gain: Tips.L("No multi-second freeze the first time you come near a new place"),
                    cost: Tips.L("Automatic and Predictive: a little more memory",
                                 "On: about 25 s longer world loading and more memory"),
                    otherwise: "Automatic picks Predictive or On from your memory. Off: vanilla."));
        // Only shown when HD Valheim Textures runs on DirectX 12.
        if (Upscaler.HdTexturesDx12.Present && Upscaler.HdTexturesDx12.Size != null)
            p.Choice<Upscaler.HdTexturesDx12.HdSize>(Upscaler.HdTexturesDx12.Size, "HD texture size",
                tip: Tips.Make(
                    "HD Valheim Textures on DirectX 12: how big its textures load " +
                    "(its full set is 28 GB, more than most graphics cards hold).",
                    gain: Tips.L("Automatic: the sharpest size that fits about half of your " +
                                 "graphics card's memory", "No freezes from running out of graphics memory"),
                    cost: Tips.L("Smaller sizes: a little softer up close"),
                    otherwise: "Takes effect the next time Valheim starts. " +
                               (Upscaler.HdTexturesDx12.Status != "" ? "Now: " + Upscaler.HdTexturesDx12.Status : "")
                ),
                label: v => v switch
                {
                    Upscaler.HdTexturesDx12.HdSize.Max2048 => "Up to 2K",
                    Upscaler.HdTexturesDx12.HdSize.Full => "Full (4K)",
                    Upscaler.HdTexturesDx12.HdSize.Automatic => "Automatic",
                    _ => "Up to 1K"
                }).HighEnd("Full-size HD textures",
                    "The full set needs a graphics card with more than 28 GB of memory " +
                    "(RTX 5090 32 GB or similar), or the game freezes when it runs out.",
                    v => (Upscaler.HdTexturesDx12.HdSize)v == Upscaler.HdTexturesDx12.HdSize.Full);
        // Gated by Preload.Enabled rather than by an Active lookup, so its usable state follows
        // that property instead of a single bool entry. Passing indent: true nests it under the
        // preload choice.
        Toggle("Loading", "Warm up shaders while loading", "Warm up shaders while loading",
                           tip: Tips.Make(
            "Prepares the shaders of everything preloaded while the loading screen is still up.",
            gain: Tips.L("No stutter the first time an effect or object appears"),
            cost: Tips.L("A few seconds longer loading screen"),
            otherwise: "Only with preloading set to On."),
         active: () => Preload.Enabled, indent: true);
        // This section and key are repeated in the Active call of the next slider. If only one of
        // them is renamed, the slider is always usable, because Active treats a missing entry as
        // on.
        Toggle("Spread loading", "Spread object loading", "Spread object loading",
                           tip: Tips.Make(
            "Pieces and creatures near you are created a few at a time instead of hundreds in one frame.",
            gain: Tips.L("No freeze when walking up to a big base"),
            cost: Tips.L("A big base fills in over a moment")),
            indent: false);
        // Float slider running from 2 to 20 ms. Indent keeps the Slider default of true, which
        // nests it under the toggle above.
        Slider("Spread loading", "Time per go (ms)", "Time per go",
                          tip: Tips.Make(
            "Most time spent creating objects per go (30 a second).",
            gain: Tips.L("Lower: smoother"),
            cost: Tips.L("Lower: a big base fills in more slowly")),
            2f, 20f, v => $"{v:0} ms", Active("Spread loading", "Spread object loading"));

        p.Heading("Foliage and grass");
        // Passing null as active keeps this row usable at all times. The label reads "vanilla"
        // below 1.01, so 1.0 shows "vanilla", 1.5 shows "1.5x" and 2.25 shows "2.25x".
        Slider("Grass", "Foliage distance", "Foliage distance",
                          tip: Tips.Make(
            "Bushes, plants, trees and rocks keep their full detail and stay drawn further than the game's own distance.",
            gain: Tips.L("Less pop-in, fuller landscapes"),
            cost: Tips.L("Higher: lower FPS in forests"),
            otherwise: "1x = vanilla."), 1f, 3f,
            v => v < 1.01f ? "vanilla" : $"{v:0.0#}x", null, indent: false);
        // The key is "Override grass" but the title shown is "Custom grass". The density slider
        // below gates on the key, not on the title.
        Toggle("Grass", "Override grass", "Custom grass",
                           tip: Tips.Make(
            "Use the grass density below instead of the game's.",
            gain: Tips.L("Less grass for more FPS, or more of it for fuller meadows"),
            otherwise: "Off: the game's own grass. For longer grass, use FarLands."), indent: false);
        // Int entry, so IntSlider looks it up as ConfigEntry<int>. The range is 10 to 150 and is
        // shown as a percentage, for example 150 as "150%".
        IntSlider("Grass", "Grass density (%)", "Grass density",
                          tip: Tips.Make(
            "How much grass and small ground clutter grows.",
            gain: Tips.L("Lower: higher FPS"), cost: Tips.L("Higher: lower FPS in meadows and plains")),
            10, 150, v => $"{v:0}%", Active("Grass", "Override grass"));

        p.Heading("Rendering");
        // Both sliders below pass this exact section and key to Active, so they are usable only
        // while this toggle is on.
        Toggle("Adaptive resolution", "Lower resolution when the GPU is slow", "Adaptive resolution",
                           tip: Tips.Make(
            "When the graphics card can't keep up, the 3D view renders slightly lower until it can.",
            gain: Tips.L("Steadier frame rate in heavy scenes"),
            cost: Tips.L("The 3D view gets a little softer at those moments"),
            otherwise: "The interface stays sharp. For the upscaler, use its own dynamic resolution."));
        // Range 30 to 144, printed as a bare number, so 60 shows as "60".
        IntSlider("Adaptive resolution", "Target FPS", "Target FPS",
                          tip: Tips.Make(
            "The frame rate adaptive resolution aims for.",
            gain: Tips.L("Higher: smoother"), cost: Tips.L("Higher: the picture softens more often")),
            30, 144, v => $"{v:0}", Active("Adaptive resolution", "Lower resolution when the GPU is slow"));
        // Range 50 to 95, so at most half of the resolution can be dropped. For example, 75 shows
        // as "75%".
        IntSlider("Adaptive resolution", "Lowest (%)", "Lowest resolution",
                          tip: Tips.Make(
            "The lowest resolution it may use, as a share of the game's own.",
            gain: Tips.L("Lower: holds the frame rate in the heaviest scenes"),
            cost: Tips.L("Lower: a softer picture at those moments")),
            50, 95, v => $"{v:0}%", Active("Adaptive resolution", "Lower resolution when the GPU is slow"));
        // The section here is "Rendering", the same as the heading, unlike the next toggle.
        Toggle("Rendering", "GPU instancing for world objects", "GPU instancing for world objects",
                           tip: Tips.Make(
            "Rocks, trees, ore and other repeated world objects are drawn many at a time.",
            gain: Tips.L("Higher FPS in dense forests and rocky areas")), indent: false);
        // Bound under the "Graphics" section rather than "Rendering", so the lookup has to use
        // that section to find it.
        Toggle("Graphics", "Automatic LODs", "Automatic LODs",
                           tip: Tips.Make(
            "Objects without simpler far-away models (mostly from other mods) get them automatically.",
            gain: Tips.L("Higher FPS where modded props are far away"),
            cost: Tips.L("A little detail lost on those objects at a distance"),
            otherwise: "Takes effect from the next world load."), indent: false);
        // Controls the budget slider below through Active on the same section and key.
        Toggle("Rendering", "Texture streaming", "Texture streaming",
                           tip: Tips.Make(
            "Video memory holds only the texture detail you can see.",
            gain: Tips.L("Fewer stutters on graphics cards short on memory"),
            cost: Tips.L("Textures can look blurry for a moment as they load")), indent: false);
        // Range 512 to 8192 MB; for example, 2048 shows as "2048 MB". It is usable only while
        // texture streaming is on.
        IntSlider("Rendering", "Texture memory budget (MB)", "Texture memory budget",
                          tip: Tips.Make(
            "Video memory textures may use while streaming.",
            gain: Tips.L("Higher: sharper textures, sooner"),
            cost: Tips.L("Higher: more video memory used")),
            512, 8192, v => $"{v:0} MB", Active("Rendering", "Texture streaming"));

        p.Heading("Shadows");
        // The key "Cap shadow distance" is what the slider below gates on; the longer title is
        // only for display.
        Toggle("Shadows", "Cap shadow distance", "Cap the sun's shadow distance",
                           tip: Tips.Make(
            "The sun casts shadows only up to the distance below.",
            gain: Tips.L("Higher FPS, most of all with high shadow quality"),
            cost: Tips.L("Shadows end closer to you"),
            otherwise: "Never raises the game's own distance."));
        // Float slider from 30 to 200 m, labelled with M.
        Slider("Shadows", "Shadow distance cap", "Shadow distance cap",
                          tip: Tips.Make("How far the sun's shadows reach while capped.",
            gain: Tips.L("Lower: higher FPS"), cost: Tips.L("Lower: shadows end closer to you")),
            30f, 200f, M, Active("Shadows", "Cap shadow distance"));
        Toggle("Shadows", "Cull distant piece shadows", "Cull distant piece shadows",
                           tip: Tips.Make(
            "Building pieces stop casting sun shadows beyond the distance below.",
            gain: Tips.L("Higher FPS around big bases"),
            cost: Tips.L("Distant buildings have no shadow"),
            otherwise: "Up close shadows are unchanged."));
        // Range 20 to 200 m. It is usable only while the piece shadow cull toggle above is on.
        Slider("Shadows", "Piece shadow distance", "Piece shadow distance",
                          tip: Tips.Make("How far building pieces still cast sun shadows.",
            gain: Tips.L("Lower: higher FPS"),
            cost: Tips.L("Lower: shadows of buildings end closer to you")),
            20f, 200f, M, Active("Shadows", "Cull distant piece shadows"));

        p.Heading("Buildings");
        // Parent of the two indented toggles below, both of which pass Active on this same section
        // and key.
        Toggle("Combined meshes", "Enabled", "Combined building meshes",
                           tip: Tips.Make(
            "Draws each area of a base as a few combined meshes instead of thousands of pieces.",
            gain: Tips.L("Much higher FPS around big bases"),
            cost: Tips.L("A short moment before a changed area redraws"),
            otherwise: "Visual only: pieces stay real for building, damage and support."),
            indent: false);
        // Here "Combined meshes" is a key in the "Native systems" section, while the gating entry
        // is the "Enabled" key in the "Combined meshes" section. Both pairs must stay as written
        // for the gate to work.
        Toggle("Native systems", "Combined meshes",
                           "Build combined meshes in BrileRio",
                           tip: Tips.Make(
            "Merges the meshes on background threads with native code.",
            gain: Tips.L("Changing a big base doesn't stall the game"),
            otherwise: "Looks the same; off uses Unity's merge."),
         Active("Combined meshes", "Enabled"), indent: true);
        // Shares the same gate as the native merge toggle above, so both gray out together when
        // combined meshes are off.
        Toggle("Combined meshes", "Real pieces while building", "Real pieces while building",
                           tip: Tips.Make(
            "With a hammer, hoe or cultivator out, areas near you show the real pieces.",
            gain: Tips.L("Highlights, repair and placement look exactly as normal"),
            cost: Tips.L("A little lower FPS while building")),
         Active("Combined meshes", "Enabled"), indent: true);
        // Another "Native systems" entry shown under the Buildings heading.
        Toggle("Native systems", "Skip settled pieces", "Skip settled pieces",
                           tip: Tips.Make(
            "Building pieces whose support can't have changed skip the game's support recalculation.",
            gain: Tips.L("Higher FPS in big bases"),
            otherwise: "Exact: a piece is only skipped when the game would get the same answer."), indent: false);
        Toggle("Wear updates", "Smooth the once-a-second pass", "Smooth the wear pass",
                           tip: Tips.Make(
            "Spreads the game's once-a-second roof and wear check over the whole second.",
            gain: Tips.L("No once-a-second hitch in big builds")), indent: false);
        // Not tied to the smoothing toggle: null active keeps it usable. Values under 0.5 read
        // "vanilla", so 0 shows "vanilla" and 8 shows "8 s". Indent is set to false, which
        // overrides the Slider default.
        Slider("Wear updates", "Full cycle (seconds)", "Wear cycle",
                          tip: Tips.Make("How long one round of structural checks over the whole build takes.",
            gain: Tips.L("Longer: less work per frame, higher FPS in huge bases"),
            cost: Tips.L("Longer: rain wear and collapses after removing support can take that long to happen"),
            otherwise: "Vanilla = the game's own pace."),
            0f, 20f, v => v < 0.5f ? "vanilla" : $"{v:0} s", null, indent: false);
        Toggle("Piece draw distance", "Hide distant small pieces", "Hide distant small pieces",
                           tip: Tips.Make(
            "Small pieces (rugs, shelves and what's on them, banners, decor) stop drawing beyond the distance below.",
            gain: Tips.L("Higher FPS around decorated bases"),
            cost: Tips.L("Small decor pops in as you come closer")),
            indent: false);
        // Range 15 to 200 m. It is gated on the small piece toggle above through its section and
        // key.
        Slider("Piece draw distance", "Distance", "Small piece distance",
                          tip: Tips.Make("How far small pieces are still drawn.",
            gain: Tips.L("Lower: higher FPS"), cost: Tips.L("Lower: decor pops in closer to you")),
            15f, 200f, M, Active("Piece draw distance", "Hide distant small pieces"));

        p.Heading("Lights, fire and smoke");
        Toggle("Lights", "Limit lights", "Limit lights",
                           tip: Tips.Make(
            "Only the nearest lights light up and cast shadows. Fires and torches keep their flame.",
            gain: Tips.L("Much higher FPS in a base full of torches"),
            cost: Tips.L("Distant torches don't light their surroundings")), indent: false);
        // Range 1 to 64, printed as a bare number.
        IntSlider("Lights", "Max lights", "Max lights",
                          tip: Tips.Make("How many of the nearest lights shine.",
            gain: Tips.L("Lower: higher FPS"), cost: Tips.L("Lower: fewer lit areas around you")),
            1, 64, v => $"{v:0}", Active("Lights", "Limit lights"));
        // Gated by its own lambda instead of Active. It is usable only while LightLimiter.On is
        // true and WiresShadowsCompat.HandlesLightShadows is false. It reads LightLimiter.On
        // directly, so that entry has to be bound by the time the page evaluates the lambda. The
        // tooltip's otherwise text is null unless WiresShadowsCompat.Present is true.
        IntSlider("Lights", "Max light shadows", "Max light shadows",
                          tip: Tips.Make("How many of the nearest lights cast shadows.",
            gain: Tips.L("Lower: higher FPS"),
            cost: Tips.L("Lower: fewer shadows from fires and torches"),
            otherwise: WiresShadowsCompat.Present
                ? "Grayed out while Wire's Shadows is enabled: it handles placed light shadows." : null),
            0, 16, v => $"{v:0}",
            () => LightLimiter.On.Value && !WiresShadowsCompat.HandlesLightShadows);
        // The status line is added only when the compat module is present.
        if (WiresShadowsCompat.Present)
        {
            // Passed as a delegate rather than a string, so the text is worked out from
            // HandlesLightShadows whenever the page evaluates it, not fixed at registration.
            p.Info(() => WiresShadowsCompat.HandlesLightShadows
                ? "Placed light shadows are handled by Wire's Shadows."
                : "Wire's Shadows is off: Max light shadows works as usual.");
        }
        Toggle("Fire and smoke", "Limit smoke", "Limit smoke",
                           tip: Tips.Make(
            "Caps the number of smoke puffs; the most distant fade out first.",
            gain: Tips.L("Higher FPS with many chimneys and fires"),
            cost: Tips.L("Thinner smoke columns")), indent: false);
        // Range 5 to 100; the top of the range matches the limit the tooltip gives for the game.
        IntSlider("Fire and smoke", "Max smoke puffs", "Max smoke puffs",
                          tip: Tips.Make("Most smoke puffs at once (the game allows 100).",
            gain: Tips.L("Lower: higher FPS"), cost: Tips.L("Lower: less smoke")),
            5, 100, v => $"{v:0}", Active("Fire and smoke", "Limit smoke"));
        Toggle("Fire and smoke", "Smoke puffs ignore each other", "Smoke puffs ignore each other",
                           tip: Tips.Make(
            "Smoke puffs stop pushing each other around. They still collide with roofs and walls.",
            gain: Tips.L("Less physics work with many chimneys"),
            otherwise: "Indoor smoke and the Smoked status are unchanged."), indent: false);
        Toggle("Fire and smoke", "Fewer fire particles", "Fewer fire particles",
                           tip: Tips.Make(
            "Fireplaces, torches and braziers give off fewer flames, sparks and embers.",
            gain: Tips.L("Higher FPS around many fires"),
            cost: Tips.L("Less lively fires")), indent: false);
        // Range 10 to 100 percent of fire particles kept; for example, 50 shows as "50%".
        IntSlider("Fire and smoke", "Fire particles (%)", "Fire particles",
                          tip: Tips.Make("Share of fire particles kept.",
            gain: Tips.L("Lower: higher FPS"), cost: Tips.L("Lower: thinner flames")),
            10, 100, v => $"{v:0}%", Active("Fire and smoke", "Fewer fire particles"));
        // The three hide toggles from here on live in the "Effects" section, apart from the "Fire
        // and smoke" entries above.
        Toggle("Effects", "Hide smoke", "Hide chimney and fire smoke",
                           tip: Tips.Make(
            "No smoke from chimneys, fires, smelters and kilns.",
            gain: Tips.L("Higher FPS in busy bases"),
            cost: Tips.L("No smoke at all")), indent: false);
        Toggle("Effects", "Hide building dust", "Hide building dust",
                           tip: Tips.Make(
            "No dust or debris when placing, hitting or removing build pieces. Sounds stay.",
            gain: Tips.L("Smoother building and demolishing")), indent: false);
        Toggle("Effects", "Hide tree dust", "Hide tree dust",
                           tip: Tips.Make(
            "No dust, leaves or wood chips when chopping trees. Sounds stay.",
            gain: Tips.L("Smoother chopping, most of all when a big tree falls")), indent: false);
        Toggle("Effects", "Hide mining dust", "Hide mining dust",
                           tip: Tips.Make(
            "No dust or rock chips when mining. Sounds stay.",
            gain: Tips.L("Smoother mining")), indent: false);

        p.Heading("Creatures");
        Toggle("Creature AI", "Throttle distant creature AI", "Throttle distant creature AI",
                           tip: Tips.Make(
            "Calm creatures far from you think less often. Alerted creatures and bosses always run at full speed.",
            gain: Tips.L("Higher FPS with many animals and tames"),
            cost: Tips.L("Distant calm creatures react a moment later")), indent: false);
        // Float slider from 20 to 150 m. It gates on the "Creature AI" section, which the
        // pathfinding toggle below shares under a different key.
        Slider("Creature AI", "Distance", "AI distance",
                          tip: Tips.Make("Beyond this distance calm creatures are throttled.",
            gain: Tips.L("Lower: higher FPS"),
            cost: Tips.L("Lower: nearer creatures react a little later")),
            20f, 150f, M, Active("Creature AI", "Throttle distant creature AI"));
        Toggle("Animations", "Throttle distant animations", "Throttle distant animations",
                           tip: Tips.Make(
            "Creatures far away animate at a lower rate. Players and bosses never.",
            gain: Tips.L("Higher FPS with many creatures in view"),
            cost: Tips.L("Distant creatures move less smoothly")), indent: false);
        // Range 15 to 150 m. Its key "Distance" is the same as the AI slider's key, but the
        // sections differ, so the two are separate entries.
        Slider("Animations", "Distance", "Animation distance",
                          tip: Tips.Make("Beyond this distance creatures animate less often.",
            gain: Tips.L("Lower: higher FPS"), cost: Tips.L("Lower: choppier motion closer to you")),
            15f, 150f, M, Active("Animations", "Throttle distant animations"));
        Toggle("Creature AI", "Pathfinding budget", "Pathfinding budget",
                           tip: Tips.Make(
            "Creatures work out only a few new paths per frame; the rest keep their path one more frame.",
            gain: Tips.L("Smoother raids and crowds")), indent: false);
        // Range 1 to 20 paths per frame. It is gated on the "Pathfinding budget" key, not on the
        // AI throttle in the same section.
        IntSlider("Creature AI", "Paths per frame", "Paths per frame",
                          tip: Tips.Make("Most new creature paths worked out in one frame.",
            gain: Tips.L("Lower: smoother frames in raids"),
            cost: Tips.L("Lower: creatures in a crowd turn a moment later")),
            1, 20, v => $"{v:0}", Active("Creature AI", "Pathfinding budget"));

        p.Heading("World");
        Toggle("Item drops", "Merge nearby drops", "Merge nearby item drops",
                           tip: Tips.Make(
            "Stacks of the same item lying near each other merge into one drop.",
            gain: Tips.L("Fewer objects after farming, mining or a big fight")), indent: false);
        Toggle("Crops and machines", "Fewer checks far away", "Fewer distant crop and machine checks",
                           tip: Tips.Make(
            "Distant crops, smelters, kilns and fires check less often and catch up on the time in between.",
            gain: Tips.L("Higher FPS around big farms and workshops"),
            otherwise: "Crops grow and machines produce exactly as before."), indent: false);
        Toggle("Physics", "Rest idle distant ships", "Rest idle distant ships",
                           tip: Tips.Make(
            "Empty, still ships and floating things far from you stop simulating waves until you come closer.",
            gain: Tips.L("Higher FPS at harbors")), indent: false);
        // Bound by PhysicsCap.Init. While it is on, PhysicsCap writes its cap into
        // Time.maximumDeltaTime on every frame.
        Toggle("Physics", "Cap physics catch-up", "Cap physics catch-up",
                           tip: Tips.Make(
            "After a slow frame the game runs fewer catch-up physics steps at once.",
            gain: Tips.L("One hitch doesn't snowball into several"),
            otherwise: "Only matters below about 10 FPS."), indent: false);
        Toggle("Cloth", "Pause distant cloth", "Pause distant cloth",
                           tip: Tips.Make(
            "Banners, curtains, sails and capes too far away to see moving stop simulating.",
            gain: Tips.L("Higher FPS around decorated bases")), indent: false);
        // Section "World" matches the heading here, unlike the "Physics", "Cloth" and "Item drops"
        // entries above it.
        Toggle("World", "Faster dungeon generation", "Faster dungeon generation",
                           tip: Tips.Make(
            "Rooms clearly apart skip the exact overlap test when a dungeon is first made.",
            gain: Tips.L("A shorter hitch when a new dungeon appears"),
            otherwise: "The same dungeon comes out."), indent: false);

        p.Heading("Terrain");
        Toggle("Terrain", "Build terrain on several threads", "Build terrain on several threads",
                           tip: Tips.Make(
            "Builds new ground with the game's own code on several processor threads instead of one.",
            gain: Tips.L("New areas are ready sooner", "Shorter waits when you arrive somewhere new"),
            otherwise: "The ground is exactly the same. Takes effect when a world loads."), indent: false);
        // Int slider from 0 to 32. Values under 0.5 print "auto", so 0 shows "auto" and 4 shows
        // "4". It is usable only while the multithread toggle is on.
        IntSlider("Terrain", "Terrain threads", "Terrain threads",
                          tip: Tips.Make("How many threads build terrain.",
            gain: Tips.L("More: new areas are ready sooner"),
            cost: Tips.L("More: less processor left for the rest of the game while ground builds"),
            otherwise: "Auto: half your processor threads, at most 8."),
            0, 32, v => v < 0.5f ? "auto" : $"{v:0}",
            Active("Terrain", "Build terrain on several threads"));
        // Indented under the multithread toggle and gated on it, so it is usable only while
        // terrain is built on several threads.
        Toggle("Terrain", "Server-streamed terrain", "Server-streamed terrain",
                           tip: Tips.Make(
            "On a dedicated server that also has this mod, the server builds the ground ahead of you and sends it.",
            gain: Tips.L("Your PC builds less terrain while you travel"),
            cost: Tips.L("A little more network traffic"),
            otherwise: "The ground is checked to be exactly the same."),
         Active("Terrain", "Build terrain on several threads"), indent: true);
        // Listed under Terrain, but bound in the "Native systems" section.
        Toggle("Native systems", "Terrain edits", "Native terrain edits",
                           tip: Tips.Make(
            "Replays saved digging, raising, leveling, paths and farmland with fast native code when an area loads.",
            gain: Tips.L("Edited areas (big bases, roads) load faster"),
            otherwise: "Same result as the game."), indent: false);

        p.Heading("Processor and multiplayer");
        Toggle("Native systems", "Hybrid CPU awareness", "Hybrid CPU awareness",
                           tip: Tips.Make(
            "On Intel 12th gen and newer: the game prefers the fast cores, background work goes to the efficient ones.",
            gain: Tips.L("Steadier frame times on hybrid processors"),
            otherwise: "No effect on other processors. Takes effect after a restart."), indent: false);
        // Section "Combat" appears only for this row; the next row's "Server simulation" section
        // is the one the closing info line mentions.
        Toggle("Combat", "Lag compensation", "Lag compensation",
                           tip: Tips.Make(
            "In multiplayer, hits on you are judged by where you really were when the attack was swung.",
            gain: Tips.L("No getting hit after you already stepped away",
                         "Blocks, parries and dodges made in time count"),
            otherwise: "Single player is unchanged. Works best when everyone has the mod."), indent: false);
        Toggle("Server simulation", "Smarter ownership", "Smarter ownership in multiplayer",
                           tip: Tips.Make(
            "Creatures and objects near two players stay with one of them instead of flipping back and forth.",
            gain: Tips.L("Smoother creatures and fewer rubber-band moments in groups",
                         "On a modded server: shared areas go to the player with the best connection"),
            otherwise: "Works best when everyone has the mod."), indent: false);

        p.Heading("Overlay");
        Toggle("Overlay", "Big FPS counter", "Big FPS counter",
                           tip: Tips.Make(
            "A large frame-rate number in the top-left corner, with what renders the 3D view underneath.",
            gain: Tips.L("See what each setting does to your FPS at a glance"),
            otherwise: "F10 opens the detailed overlay."), indent: false);

        // Closing info row, added after every heading.
        p.Info("Server simulation is set in the server's own config file.");

        // Returns the already-bound entry for the section and key, or null when TryGetEntry finds
        // none. It never binds, so it adds no keys to the config file.
        ConfigEntry<T> Entry<T>(string section, string key)
        {
            return cfg.TryGetEntry<T>(new ConfigDefinition(section, key), out var entry) ? entry : null;
        }

        // Adds a toggle row only when a bool entry exists. When active is left null, no usability
        // delegate is passed on.
        void Toggle(string s, string k, string title, string tip,
                    System.Func<bool> active = null, bool indent = false)
        {
            var e = Entry<bool>(s, k);
            if (e != null)
                p.Toggle(e, title, tip, active, indent);
        }

        // Float variant of the slider helper. Indent defaults to true here, so top-level sliders
        // such as foliage distance and wear cycle pass indent: false. The trailing false is passed
        // to p.Slider unchanged.
        void Slider(string s, string k, string title, string tip, float min, float max,
                    System.Func<float, string> fmt, System.Func<bool> active,
                    bool indent = true)
        {
            var e = Entry<float>(s, k);
            if (e != null)
                p.Slider(e, title, tip, min, max, fmt, active, indent, false);
        }

        // Same as Slider, but it looks up an int entry and passes int bounds. The formatter still
        // receives a float, so "{v:0}" prints 12 as "12".
        void IntSlider(string s, string k, string title, string tip, int min, int max,
                       System.Func<float, string> fmt, System.Func<bool> active,
                       bool indent = true)
        {
            var e = Entry<int>(s, k);
            if (e != null)
                p.Slider(e, title, tip, min, max, fmt, active, indent);
        }

        // Looks the controlling entry up once, now, and returns a delegate that reads its current
        // Value on every call. When the entry is missing, the delegate always returns true, so the
        // dependent row stays usable.
        System.Func<bool> Active(string s, string k)
        {
            var e = Entry<bool>(s, k);
            return () => e == null || e.Value;
        }
    }
}
