using MelonLoader;

// Lets the mod loader find the mod: MelonInfo names the MelonMod type to create.
[assembly: MelonInfo(typeof(Dalvanix.DalvanixMod), "Dalvanix", "1.0.0", "Dalvanix")]
[assembly: MelonGame]
