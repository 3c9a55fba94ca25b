// Test input: a plugin that takes the legacy network plugin's GUID.
[BepInEx.BepInPlugin("org.bepinex.plugins.network", "Network", "1.0.0")]
public class LegacyNetwork : BepInEx.BaseUnityPlugin { }
