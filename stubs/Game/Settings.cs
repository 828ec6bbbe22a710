// Stands in for the game's graphics settings: the settings manager with the presets of the current
// graphics mode, and the Graphics tab's preset selector (open, step through the presets, Back, Ok).
// Only the preset choice is kept; the game's own graphics values are not modelled.
using System.Collections.Generic;
using System.Runtime.CompilerServices;
using UnityEngine;

public class GraphicsSettingsManager
{
    public static GraphicsSettingsManager Instance { get; } = new GraphicsSettingsManager();
    readonly GraphicsModeConfiguration mode = new GraphicsModeConfiguration();
    public GraphicsModeConfiguration GetCurrentGraphicsModeConfiguration(bool includeModified) => mode;
}

public class GraphicsModeConfiguration
{
    public List<GraphicsQualityPreset> Presets { get; } = new List<GraphicsQualityPreset>
    {
        new GraphicsQualityPreset(1, "$settings_preset_low"), new GraphicsQualityPreset(2, "$settings_preset_medium"),
        new GraphicsQualityPreset(3, "$settings_preset_high"), new GraphicsQualityPreset(4, "$settings_preset_veryhigh"),
    };
    public int GetPresetIndexByID(int id) => Presets.FindIndex(p => p.m_id == id);
}

public class GraphicsQualityPreset
{
    public class PresetType { public string NameTextId { get; internal set; } }
    public int m_id;
    public PresetType m_type;
    public GraphicsQualityPreset(int id, string name) { m_id = id; m_type = new PresetType { NameTextId = name }; }
}

namespace Valheim.SettingsGui
{
    public class GraphicsSettings : MonoBehaviour
    {
        int m_currentPresetID = 3;
        bool m_currentPresetModified;
        /// <summary>What the preset stepper shows.</summary>
        public string PresetText { get; private set; }

        /// <summary>The tab opens on the preset in use.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void Initialize() => UpdateModeStepperInfo();

        /// <summary>The preset a step of direction away, the modified mark cleared.</summary>
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void ChangePreset(int direction)
        {
            var presets = GraphicsSettingsManager.Instance.GetCurrentGraphicsModeConfiguration(false).Presets;
            int i = Mathf.Clamp(presets.FindIndex(p => p.m_id == m_currentPresetID) + direction, 0, presets.Count - 1);
            m_currentPresetID = presets[i].m_id;
            m_currentPresetModified = false;
            UpdateModeStepperInfo();
        }

        /// <summary>The chosen preset, or none while its values were changed by hand.</summary>
        public GraphicsQualityPreset GetCurrentPreset(GraphicsModeConfiguration config)
            => m_currentPresetModified ? null : config.Presets.Find(p => p.m_id == m_currentPresetID);

        void UpdateModeStepperInfo()
        {
            var p = GetCurrentPreset(GraphicsSettingsManager.Instance.GetCurrentGraphicsModeConfiguration(false));
            PresetText = p != null ? p.m_type.NameTextId : "$settings_preset_custom";
        }

        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnBack() { }
        [MethodImpl(MethodImplOptions.NoInlining)]
        public void OnOkAsync() { }
    }
}
