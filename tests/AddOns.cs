/*
 * These xUnit tests start the game with a scene script through Game.Start, then drive it with
 * Game.Input and Game.Seconds, and read back parts, prefabs, files, Game.Log, Game.Output and
 * PopupDialog.Open to check the MSLAeroshell add-ons. Several tests write Extra.cfg into GameData
 * before starting, so that one launch sees a home world, a forced scale or a bad share line.
 * Dispose deletes that file and every *_Scaled.craft copy after each test, so no test sees
 * another's config or craft copies. Many checks come only after a Game.Seconds(0.02f) step,
 * because the snapping, flipping, scaling and dependency check act after start rather than at it.
 */
using System;
using System.IO;
using System.Linq;
using MSLAeroshell;
using UnityEngine;
using Xunit;

// The component mount and the add-ons of the aeroshell DLL, in the editor, in flight and at load.
public class AddOns : IDisposable
{
    // A config for one launch only (a home world, a forced scale, a bad share line), gone after the test.
    static readonly string Extra = Path.Combine(Game.Folder, "GameData", "Extra.cfg");
    /// <summary>
    /// This is the craft folder the scaling add-on writes its *_Scaled.craft copies into, and
    /// Dispose clears them from here.
    /// </summary>
    static readonly string Ships = Path.Combine(Game.Folder, "Ships", "VAB");
    const string Editor = "scene = EDITOR\ncraft = Ships/VAB/MSL_Guided_Entry.craft\n";
    /// <summary>
    /// This body config makes Kerbin a home world of 1500 km radius. With it the tests expect
    /// rescaleFactor 0.75 in place of the stock 0.625.
    /// </summary>
    const string Kopernicus = "Kopernicus {\nBody {\nname = Kerbin\nProperties {\nradius = 1500000\nisHomeWorld = true\n}\n}\n}";

    /// <summary>
    /// xUnit calls this after every test. File.Delete does not throw for a missing file, so tests
    /// that never write Extra.cfg pass through here too.
    /// </summary>
    public void Dispose()
    {
        File.Delete(Extra);
        foreach (string copy in Directory.GetFiles(Ships, "*_Scaled.craft")) File.Delete(copy);
    }

    /// <summary>
    /// The check passes when the two vectors lie within 0.001 of each other, so float rounding in
    /// rotated positions does not fail it.
    /// </summary>
    static void Near(Vector3 want, Vector3 got) { Assert.True((want - got).magnitude < 1e-3f, "want " + want + ", got " + got); }
    /// <summary>
    /// The true argument makes the search take in inactive children too. First throws when no
    /// transform has the name.
    /// </summary>
    static Transform Find(GameObject root, string name) { return root.GetComponentsInChildren<Transform>(true).First(t => t.name == name); }
    static Part Prefab(string name) { return PartLoader.getPartInfoByName(name).partPrefab; }

    [Fact]
    public void ComponentDroppedBesideAMountSnapsOntoItWithItsRotationAndItsDecouplerFollows()
    {
        Game.Start(Editor);
        Game.Seconds(0.02f);
        // The tank is dropped on the deck's stage node side1 but must end on mount1, at (1, 10, 0)
        // with its up turned to +x. Its decoupler's explosive node must then be its top.
        Game.Input("spawn = MSL.DS.Tank\nattach = MSL.DS.Tank#1 top MSL.DS.Deck side1");
        Part deck = Game.Part("MSL.DS.Deck"), tank = Game.Part("MSL.DS.Tank#1");
        Assert.Same(tank, deck.FindAttachNode("mount1").attachedPart);
        Assert.Null(deck.FindAttachNode("side1").attachedPart);
        Near(new Vector3(1, 10, 0), tank.transform.position);
        Near(Vector3.right, tank.transform.up);
        Assert.Equal("top", tank.FindModuleImplementing<ModuleDecouple>().explosiveNodeID);
    }

    [Fact]
    public void ALoadedComponentSnapsToItsMountOneFrameAfterItStarts()
    {
        Game.Start(Editor);
        Transform tank = Game.Part("MSL.DS.Tank").transform;
        // Right after Start the loaded tank still points up. One 0.02 s step later it has snapped
        // to its mount at (-1, 10, 0) with up along -x.
        Near(Vector3.up, tank.up);
        Game.Seconds(0.02f);
        Near(-Vector3.right, tank.up);
        Near(new Vector3(-1, 10, 0), tank.position);
    }

    [Fact]
    public void TakenMountIconsHideFreeOnesShowThroughAndAStrangerIsMovedOffAMount()
    {
        Game.Start(Editor);
        Game.Seconds(0.02f);
        Part deck = Game.Part("MSL.DS.Deck");
        // mount2 already holds the tank, so its icon is scaled to zero. The free mount1 gets a
        // hidden overlay at alpha 0.45, and top, which is no mount, gets none.
        Assert.Equal(Vector3.zero, deck.FindAttachNode("mount2").icon.transform.localScale);
        Renderer overlay = deck.FindAttachNode("mount1").icon.transform.Find("MSL_NodeIconHidden").GetComponent<Renderer>();
        Assert.True(overlay.enabled);
        Assert.Equal(0.45f, overlay.sharedMaterial.color.a, 4);
        Assert.Null(deck.FindAttachNode("top").icon.transform.Find("MSL_NodeIconHidden"));

        // A box surface-attached to mount1 is moved to the stage node side1, placed at x = 1.04,
        // and the move is logged.
        Game.Input("spawn = MSL.DS.Box\nattach = MSL.DS.Box srfAttach MSL.DS.Deck mount1");
        Assert.Same(Game.Part("MSL.DS.Box"), deck.FindAttachNode("side1").attachedPart);
        Assert.Null(deck.FindAttachNode("mount1").attachedPart);
        Near(new Vector3(1.04f, 10, 0), Game.Part("MSL.DS.Box").transform.position);
        Assert.Contains("[MSL] MSL.DS.Box moved off a component mount node to the stage node next to it", Game.Log);
    }

    [Fact]
    public void EditorRayOnAnEnclosedComponentSwitchesTheShellOffWhileItStays()
    {
        Game.Start(Editor + "AT {\ntime = 0\nmouseRay = -1, 10, -10, 0, 0, 1\n}");
        Collider shell = Game.Part("MSL.DS.Deck").FindModelTransform("Deck_Shell").GetComponent<Collider>();
        // Each ray starts at z = -10 and runs along +z. At x = -1 it passes over the enclosed tank
        // and the shell collider goes off; at x = 0 it comes back on. Leaving the editor scene
        // turns it on again.
        Game.Seconds(0.04f);
        Assert.False(shell.enabled);
        Game.Input("mouseRay = 0, 10, -10, 0, 0, 1");
        Game.Seconds(0.02f);
        Assert.True(shell.enabled);
        Game.Input("mouseRay = -1, 10, -10, 0, 0, 1");
        Game.Seconds(0.02f);
        Assert.False(shell.enabled);
        HighLogic.LoadScene(GameScenes.MAINMENU);
        Assert.True(shell.enabled);
    }

    [Fact]
    public void FlightHoverOnTheShellBecomesTheComponentUnderTheMouse()
    {
        // In flight, a hover reported on the deck is handed to the tank while the ray at x = -1
        // crosses the tank. With the ray at x = 0 the deck stays hovered.
        Game.Start(Game.Mars + "scene = FLIGHT\ncraft = Ships/VAB/MSL_Guided_Entry.craft\nAT {\ntime = 0\nlanded = true\nmouseRay = -1, 10, -10, 0, 0, 1\nhover = MSL.DS.Deck\n}");
        Game.Seconds(0.02f);
        Assert.Same(Game.Part("MSL.DS.Tank"), Mouse.HoveredPart);
        Game.Input("mouseRay = 0, 10, -10, 0, 0, 1\nhover = MSL.DS.Deck");
        Game.Seconds(0.02f);
        Assert.Same(Game.Part("MSL.DS.Deck"), Mouse.HoveredPart);
    }

    [Fact]
    public void BackshellSpawnsUpsideDownAndAsRootOfAnEmptyShipIsTurnedAFrameLater()
    {
        Game.Start("scene = EDITOR");
        Game.Seconds(0.02f);
        // A backshell spawned as root of an empty ship starts upright and is flipped one step
        // later. A second backshell is spawned already pointing down, and a tank spawned after it
        // keeps its up.
        Game.Input("spawn = MSL.Backshell");
        Transform root = Game.Part("MSL.Backshell").transform;
        Near(Vector3.up, root.up);
        Game.Seconds(0.02f);
        Near(Vector3.down, root.up);
        Game.Input("spawn = MSL.Backshell");
        Near(Vector3.down, Game.Part("MSL.Backshell#1").transform.up);
        Game.Input("spawn = MSL.DS.Tank");
        Near(Vector3.up, Game.Part("MSL.DS.Tank").transform.up);
    }

    [Fact]
    public void ModelStorageSharesMeshesAheadOfThePartLoaderAndGivesThemTangents()
    {
        Game.Start("scene = MAINMENU");
        Assert.IsType<MSLModelStorage>(LoadingScreen.Instance.loaders[0]);
        Part deck = Prefab("MSL.DS.Deck");
        Transform source = deck.FindModelTransform("Deck_Plate"), target = deck.FindModelTransform("Deck_Plate_Under");
        Mesh mesh = source.GetComponent<MeshFilter>().sharedMesh;
        // Deck_Plate_Under reuses Deck_Plate's mesh and material, mirrored by a -1 y scale. The
        // shared mesh must carry tangents with w = -1.
        Assert.Same(mesh, target.GetComponent<MeshFilter>().sharedMesh);
        Assert.Same(source.GetComponent<MeshRenderer>().sharedMaterial, target.GetComponent<MeshRenderer>().sharedMaterial);
        Near(new Vector3(1, -1, 1), target.localScale);
        Assert.Equal(new Vector4(1, 0, 0, -1), mesh.tangents[0]);
    }

    [Fact]
    public void ABadShareLineIsLoggedAndLoadingGoesOn()
    {
        // A share line for the deck model is written here. Loading must log a FormatException
        // under [ERR] and still build the deck prefab.
        File.WriteAllText(Extra, "MSL_SHARED_MESHES {\nmodel = MarsScienceLab/Parts/Deck/model\nshare = Deck_Plate_Under, Deck_Plate\n}");
        Game.Start("scene = MAINMENU");
        Assert.Contains("[ERR] [MSLModelStorage] System.FormatException: Bad share in MarsScienceLab/Parts/Deck/model: Deck_Plate_Under, Deck_Plate", Game.Output.ToString());
        Assert.NotNull(Prefab("MSL.DS.Deck"));
    }

    [Fact]
    public void AHomeWorldOf1500KmScalesTheTableValuesAndWritesScaledCraftCopies()
    {
        File.WriteAllText(Extra, Kopernicus);
        Game.Start("scene = MAINMENU\nmoduleManager = true");
        Game.Seconds(0.02f);
        // For a 1500 km Kerbin the tank's rescaleFactor is 0.75 and its mass is 0.1 t times 1.2
        // cubed, about 0.1728 t. Its snap radius is 0.48, and scaled copies of both craft files
        // exist after 0.02 s.
        Part tank = Prefab("MSL.DS.Tank");
        Assert.Equal(0.75f, tank.rescaleFactor, 4);
        Assert.Equal(0.1f * 1.2f * 1.2f * 1.2f, tank.prefabMass, 4);
        Assert.Equal(0.48f, tank.FindModuleImplementing<ModuleMSLComponentMount>().snapRadius, 4);
        string copy = File.ReadAllText(Path.Combine(Ships, "MSL_Guided_Entry_Scaled.craft"));
        // The parts grow by 0.75 / 0.625 = 1.2, and so do the distances between them.
        Assert.Contains("ship = MSL Guided Entry (0.75x)\nsize = 3.6,1.2,3.6\n", copy);
        Assert.Contains("pos = 0.000000,10.000000,0.000000\n\tattPos0 = 0.000000,12.000000,0.000000\n", copy);
        Assert.Contains("attN = mount2,MSL.DS.Tank_2_-1.2000000000|0.0000000000|0.0000000000\n", copy);
        // The tank's x of -1.2 is the -1 seen in the editor tests times 1.2.
        Assert.Contains("pos = -1.200000,10.000000,0.000000\n\tattPos = 0.240000,0.000000,0.000000\n", copy);
        Assert.True(File.Exists(Path.Combine(Ships, "MSL_Curiosity_2012_Scaled.craft")));
    }

    [Fact]
    public void MslScaleForcesTheScale()
    {
        // MSL_SCALE wins over the home world, giving 0.8 in place of the 0.75 that the 1500 km
        // Kerbin would give.
        File.WriteAllText(Extra, Kopernicus + "\nMSL_SCALE {\nscale = 0.8\n}");
        Game.Start("scene = MAINMENU\nmoduleManager = true");
        Assert.Equal(0.8f, Prefab("MSL.DS.Tank").rescaleFactor, 4);
    }

    [Fact]
    public void UnderRealSolarSystemThePartsKeepTheirSize()
    {
        File.WriteAllText(Extra, Kopernicus);
        // With the RealSolarSystem assembly present, the same Kerbin keeps the stock 0.625, and
        // the scale log line names RealSolarSystem.
        Game.Start("scene = MAINMENU\nmoduleManager = true\nassembly = RealSolarSystem");
        Assert.Equal(0.625f, Prefab("MSL.DS.Tank").rescaleFactor, 4);
        Assert.Contains("[MSLAeroshell] scale: RealSolarSystem, parts 1:1", Game.Output.ToString());
    }

    [Fact]
    public void AtStockSizeTheScaledCraftCopiesAreDeleted()
    {
        string copy = Path.Combine(Ships, "MSL_Guided_Entry_Scaled.craft");
        // Without Extra.cfg the game runs at stock size, so a leftover scaled copy must be gone
        // once the game has run 0.02 s.
        File.WriteAllText(copy, "");
        Game.Start("scene = MAINMENU\nmoduleManager = true");
        Game.Seconds(0.02f);
        Assert.False(File.Exists(copy));
    }

    [Fact]
    public void ContractTextReplacesTheMslKeysOfMslContracts()
    {
        Game.Start("scene = MAINMENU\nmoduleManager = true");
        // This helper picks the one config node of a type with a given name. Single throws when
        // there are none or several.
        Func<string, string, ConfigNode> node = (type, name) => GameDatabase.Instance.GetConfigNodes(type).Single(n => n.GetValue("name") == name);
        Assert.Equal("Mars Science Laboratory", node("CONTRACT_GROUP", "MSL").GetValue("displayName"));
        ConfigNode landing = node("CONTRACT_TYPE", "MSL_Landing");
        Assert.Equal("Land a rover on Mars", landing.GetValue("title"));
        Assert.Equal("Touch down in Gale crater", landing.GetNode("PARAMETER").GetValue("title"));
        // The notes key is left as written, and OtherLanding, which is not an MSL contract, keeps
        // its title key.
        Assert.Equal("#MSL_Contracts_unknown", landing.GetNode("PARAMETER").GetValue("notes"));
        Assert.Equal("#MSL_Contracts_landing", node("CONTRACT_TYPE", "OtherLanding").GetValue("title"));
    }

    [Fact]
    public void DependencyPopupListsExactlyWhatIsMissing()
    {
        Game.Start("scene = MAINMENU");
        Game.Seconds(0.02f);
        // No moduleManager or TexturesUnlimited flag is given, and the plugin runs from the test
        // output folder, so the popup must list all three problems. The folder is read from the
        // assembly's location.
        string here = Path.GetDirectoryName(typeof(MSLDependencyCheck).Assembly.Location);
        Assert.Equal("[Mars Science Lab: installation problems] Mars Science Lab found these problems with its installation:\n\n"
            + "- ModuleManager is not installed.\n- TexturesUnlimited is not installed.\n"
            + "- The plugin is in " + here + "; it belongs in GameData/MarsScienceLab/Plugins. [OK]", PopupDialog.Open.Single().Text);
    }

    [Fact]
    public void MissingPluginsOldFoldersAndAnotherGameVersionAreListed()
    {
        string old = Path.Combine(Game.Folder, "GameData", "MarsScienceLab", "MSL_SkyCrane");
        Directory.CreateDirectory(old);
        try
        {
            Game.Start("scene = MAINMENU\nmoduleManager = true\nassembly = TexturesUnlimited");
            // MSLCuriosity is dropped from the loaded list and the minor version set to 11 after
            // start. The check, run 0.02 s later, then sees both of these as well as the old
            // MSL_SkyCrane folder.
            AssemblyLoader.loadedAssemblies.RemoveAll(a => a.name == "MSLCuriosity");
            Versioning.version_minor = 11;
            Game.Seconds(0.02f);
            string text = PopupDialog.Open.Single().Text;
            Assert.Contains("- MSLCuriosity.dll is not loaded.\n", text);
            Assert.Contains("- Folders of an older release are still in GameData: MSL_SkyCrane. Delete them.\n", text);
            Assert.Contains("- Mars Science Lab needs KSP 1.12; this game is 1.11.5.", text);
        }
        finally { Directory.Delete(old); }
    }

    [Fact]
    public void WithEverythingInPlaceTheCheckLogsOk()
    {
        string plugins = Path.Combine(Game.Folder, "GameData", "MarsScienceLab", "Plugins");
        Directory.CreateDirectory(plugins);
        // The three plugin DLLs are copied, overwriting, into GameData/MarsScienceLab/Plugins,
        // where the check expects them. The finally block removes the folder with its contents.
        foreach (string dll in new[] { "MSLCuriosity", "MSLSkyCrane", "MSLAeroshell" })
            File.Copy(Path.Combine(AppContext.BaseDirectory, dll + ".dll"), Path.Combine(plugins, dll + ".dll"), true);
        try
        {
            Game.Start("scene = MAINMENU\nmoduleManager = true\nassembly = TexturesUnlimited");
            Game.Seconds(0.02f);
            Assert.Contains("[MSL] dependency check: OK", Game.Log);
            Assert.Empty(PopupDialog.Open);
        }
        finally { Directory.Delete(plugins, true); }
    }

    [Fact]
    public void BackshellAndParachuteIconsTurnAboutTheirMeshCentreAndTheChuteGetsItsInfoOnce()
    {
        Game.Start("scene = MAINMENU");
        Game.Seconds(0.02f);
        GameObject shell = PartLoader.getPartInfoByName("MSL.Backshell").iconPrefab;
        Transform sandwich = Find(shell, "BS_Struct_Sandwich");
        // The backshell icon's sandwich mesh centre must sit at y = -0.5 in the icon's space, with
        // the mesh turned upside down.
        Near(new Vector3(0, -0.5f, 0), shell.transform.InverseTransformPoint(sandwich.TransformPoint(sandwich.GetComponent<MeshFilter>().sharedMesh.bounds.center)));
        Near(Vector3.down, sandwich.up);
        AvailablePart chute = PartLoader.getPartInfoByName("MSL.AS.Parachute");
        // The chute icon hides its canopy, puts its lid at y = -0.2 upside down, and lists the
        // Parachute module info exactly once.
        Assert.False(Find(chute.iconPrefab, "MSL_DGB_canopy").gameObject.activeSelf);
        Transform lid = Find(chute.iconPrefab, "PCC_Lid");
        Near(new Vector3(0, -0.2f, 0), chute.iconPrefab.transform.InverseTransformPoint(lid.position));
        Near(Vector3.down, lid.up);
        Assert.Single(chute.moduleInfos, m => m.moduleDisplayName == "Parachute");
    }
}
