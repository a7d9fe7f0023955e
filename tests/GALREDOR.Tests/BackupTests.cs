/*
 * Runs the configuration backup pipeline on in-memory Lua text. It covers parsing and canonical
 * writing, splitting options into catalog-filtered parts, coverage validation and routing parts to
 * settings areas. It also covers monitor layout checks, matching saved controllers to attached
 * ones, rewriting device references, composing and previewing restores, admission policy and
 * retention. Shared fixtures build one input document from two joystick diffs, a keyboard diff, a
 * modifiers file and an options file. Point hashes the encoded document, which lets restore
 * selection check that a document still matches its point.
 */
using System.Text;
using GALREDOR.Backup;
using GALREDOR.Protocol;
using Xunit;

namespace GALREDOR.Tests;

public class BackupTests
{
    /// <summary>
    /// Instance A appears in upper case here and in lower case in some saved records, which the
    /// matching still pairs. C is an instance that no saved document holds.
    /// </summary>
    const string A = "6F1D2B61-D5A0-11CF-BFC7-444553540000", B = "A6C1E8B0-7A50-11EE-8001-444553540000";
    const string C = "d0a2c9e0-7a50-11ee-8002-444553540000";
    const string ProductA = "0255068b-0000-0000-0000-504944564944", ProductB = "b687044f-0000-0000-0000-504944564944";
    /// <summary>
    /// Two distinct capability hashes let matching tell devices of the same product apart.
    /// </summary>
    static readonly string HashA = new('a', 64), HashB = new('b', 64);
    /// <summary>
    /// Device names embed the instance id in braces; the restore plan reads the id from there when
    /// renaming files and references.
    /// </summary>
    const string Stick = "Saitek X52 {" + A + "}", Throttle = "Throttle {" + B + "}";
    /// <summary>
    /// Input files sit under this folder; the Controls area selects parts by this prefix.
    /// </summary>
    const string Context = "Config/Input/F-16C/";

    /// <summary>
    /// One axis change with one removed and one added key, plus one key change with one added key.
    /// </summary>
    const string StickDiff = """
        local diff = {
            ["axisDiffs"] = {
                ["a2001cdnil"] = { ["name"] = "Pitch", ["removed"] = { [1] = { ["key"] = "JOY_Y" } }, ["added"] = { [1] = { ["key"] = "JOY_RY" } } },
            },
            ["keyDiffs"] = {
                ["d3001pnilu3001cd2vd1vpnilvu0"] = { ["name"] = "Weapon Release", ["added"] = { [1] = { ["key"] = "JOY_BTN2" } } },
            },
        }
        return diff
        """;
    /// <summary>
    /// A single key command, reused for both the throttle file and the keyboard file.
    /// </summary>
    const string KeyDiff = """
        local diff = { ["keyDiffs"] = { ["d3083pnilu3083cd13vd1vpnilvu0"] = { ["name"] = "Gear", ["added"] = { [1] = { ["key"] = "G" } } } } }
        return diff
        """;
    /// <summary>
    /// One modifier per device. A restore renames the stick reference to the attached device and
    /// drops the throttle one when that device is not attached.
    /// </summary>
    const string Modifiers = $$"""
        local modifiers = {
            ["JOY_BTN3"] = { ["device"] = "{{Stick}}", ["key"] = "JOY_BTN3", ["switch"] = false },
            ["JOY_BTN4"] = { ["device"] = "{{Throttle}}", ["key"] = "JOY_BTN4", ["switch"] = true },
            ["RAlt"] = { ["device"] = "Keyboard", ["key"] = "RAlt", ["switch"] = false },
        }
        return modifiers
        """;
    /// <summary>
    /// Mixes kept and dropped values: a difficulty key unknown to the catalog, a module value of
    /// the wrong kind and a credential. This makes filtering visible in each section part.
    /// </summary>
    const string Options = """
        options = {
            ["difficulty"] = { ["birds"] = 0, ["labels"] = 1, ["notInCatalog"] = true },
            ["format"] = 1,
            ["graphics"] = { ["width"] = 2560, ["height"] = 1440, ["aspect"] = 1.7777777777778, ["fullScreen"] = true, ["multiMonitorSetup"] = "Two screens", ["visibRange"] = "High" },
            ["sound"] = { ["main_output_device"] = "Speakers (Realtek)", ["volume"] = 80 },
            ["plugins"] = {
                ["Ka-50"] = { ["Ka50RudderTrimmer"] = true, ["Ka50TrimmingMethod"] = "not a number" },
                ["Tacview"] = { ["tacviewRealTimeTelemetryPort"] = "42674", ["tacviewRemoteControlPassword"] = "hunter2" },
            },
        }
        """;
    // Left screen 1920 wide, the right one takes the rest of the desktop.
    const string Layout = """
        _ = function(p) return p end
        name = _('Two screens')
        Description = 'Left 1920 plus the rest'
        Viewports = {
            Left = { x = 0, y = 0, width = 1920, height = screen.height, viewDx = -1, viewDy = 0, aspect = 1920 / screen.height },
            Right = { x = 1920; y = 0; width = screen.width - 1920; height = screen.height; viewDx = 0; viewDy = 0; aspect = (screen.width - 1920) / screen.height; },
        }
        UIMainView = Viewports.Left
        GU_MAIN_VIEWPORT = Viewports.Left
        """;

    static byte[] Bytes(string text) => Encoding.UTF8.GetBytes(text);
    static string Text(byte[] bytes) => Encoding.UTF8.GetString(bytes);

    // Builds a document from adapted files the way BackupCoordinator turns a snapshot into one.
    static BackupDocument Document(params (string Path, string Lua)[] files)
    {
        // Capture time and labels are fixed, so only the parts vary between documents built here.
        var document = new BackupDocument { CapturedUtc = 1_780_000_000, ProfileLabel = "Pilot", DeviceLabel = "Rig" };
        // One file can adapt into several parts, as options does, and every part is added; any
        // issues Adapt reports are ignored here.
        foreach (var (path, lua) in files)
            foreach (var p in ConfigurationCatalog.Adapt(path, Bytes(lua)).Parts)
                document.Parts.Add(new BackupPayload { Path = p.RelativePath, Category = p.Category, RestoreClass = p.RestoreClass, Adapter = p.Adapter, Hash = p.Sha256, Content = p.CopyContent() });
        return document;
    }

    static BackupDocument InputDocument()
    {
        // Five files become eight parts: three diffs, the modifiers file and four options
        // sections.
        var document = Document((Context + "joystick/" + Stick + ".diff.lua", StickDiff), (Context + "joystick/" + Throttle + ".diff.lua", KeyDiff),
            (Context + "keyboard/Keyboard.diff.lua", KeyDiff), (Context + "modifiers.lua", Modifiers), ("Config/options.lua", Options));
        // Only the two joystick devices get controller records; the keyboard diff has none.
        document.Controllers = [new() { Instance = A, Product = ProductA, Name = "Saitek X52", CapabilityHash = HashA },
            new() { Instance = B, Product = ProductB, Name = "Throttle", CapabilityHash = HashB }];
        return document;
    }

    /// <summary>
    /// The content hash covers the whole encoded document, so changing any field, even a label,
    /// breaks the match that Compose checks.
    /// </summary>
    static BackupPoint Point(BackupDocument document) => new() { Id = Wire.RandomId(), ContentHash = Wire.Hash(Wire.Encode(document)) };

    static string TempFolder()
    {
        // A unique folder per call keeps tests from sharing files.
        var folder = Path.Combine(Path.GetTempPath(), "galredor-backup-" + Guid.NewGuid().ToString("N"));
        Directory.CreateDirectory(folder);
        return folder;
    }

    [Fact]
    public void LuaReadsDcsFilesAndWritesCanonicalText()
    {
        // The input has a byte order mark, line and block comments, a semicolon separator, single
        // quotes, a decimal escape and exponent notation, and the parser accepts all of them.
        var document = LuaData.Parse(Bytes("\uFEFF-- written by DCS\nlocal diff = {\n\t[\"b\"] = { \"x\", 'y\\001' }; --[[ note ]]\n\t[\"a\"] = -1.50e1,\n}\nreturn diff\n"));
        Assert.Equal("diff", document.Variable);
        var canonical = document.Value.Canonical();
        // Canonical text orders keys, numbers positional entries from 1 and writes -1.50e1 as -15.
        Assert.Equal("{[\"a\"]=-15,[\"b\"]={[1]=\"x\",[2]=\"y\\001\"}}", canonical);
        // Parsing canonical text after a bare return gives an empty variable name and the same
        // canonical value, so the form round-trips.
        var again = LuaData.Parse(Bytes("return " + canonical));
        Assert.Equal(("", canonical), (again.Variable, again.Value.Canonical()));
        // Quotes, backslashes and newlines get backslash escapes. A control byte becomes a
        // three-digit decimal escape, so in "\0015" the following 5 cannot be read as part of the
        // escape.
        Assert.Equal("\"a\\\"b\\\\\\n\\0015\"", LuaValue.StringValue("a\"b\\\n\u00015").Canonical());
        // Parsing that escape back yields the control character followed by the digit 5.
        Assert.Equal("\u00015", LuaData.Parse(Bytes("return {" + LuaValue.StringValue("\u00015").Canonical() + "}")).Value.Fields["1"].Scalar);
    }

    [Fact]
    public void LuaRefusesCodeDuplicateKeysAndMalformedData()
    {
        // Each is refused: keys 1 and 1.0 collide, and a positional entry clashes with an explicit
        // [1]. Also refused are a call, a reserved word as a name, a return of another variable,
        // and a scalar return. The rest are a decimal escape above 255, an unclosed block comment,
        // a raw newline in a string, a number that overflows, and a call inside a table.
        foreach (var bad in new[] { "x = { [1] = 1, [1.0] = 2 }", "x = { \"a\", [1] = \"b\" }", "os.execute(\"rm\")",
            "function = {}", "x = {} return y", "return 1", "x = { \"\\256\" }", "x = { --[[ }", "x = { \"a\nb\" }", "x = { 1e999 }", "x = { f() }" })
            Assert.Throws<InvalidDataException>(() => LuaData.Parse(Bytes(bad)));
        // Invalid UTF-8 surfaces as the decoder's exception rather than InvalidDataException, so
        // callers see two exception types.
        Assert.Throws<DecoderFallbackException>(() => LuaData.Parse([(byte)'x', (byte)'=', 0xC3, 0x28]));
        // Input one byte over MaxBytes is refused even though it is all zero bytes.
        Assert.Throws<InvalidDataException>(() => LuaData.Parse(new byte[LuaData.MaxBytes + 1]));
    }

    [Fact]
    public void OptionsFileSplitsIntoCatalogFilteredSectionParts()
    {
        // A backslash path is accepted as the same options file.
        var adapted = ConfigurationCatalog.Adapt(@"Config\options.lua", Bytes(Options));
        Assert.Empty(adapted.Issues);
        // Sections come out one part each in name order; the scalar format entry yields no part.
        Assert.Equal(["options/difficulty.lua", "options/graphics.lua", "options/plugins.lua", "options/sound.lua"], adapted.Parts.Select(p => p.RelativePath));
        Assert.Equal([BackupCategory.Gameplay, BackupCategory.Graphics, BackupCategory.ModuleOptions, BackupCategory.Audio], adapted.Parts.Select(p => p.Category));
        Assert.Equal([RestoreClass.Compatible, RestoreClass.EnvironmentChoice, RestoreClass.Compatible, RestoreClass.HardwareBound], adapted.Parts.Select(p => p.RestoreClass));
        // Only catalog-known keys survive: notInCatalog is gone from difficulty.
        Assert.Equal("return {[\"difficulty\"]={[\"birds\"]=0,[\"labels\"]=1}}\n", Text(adapted.Parts[0].CopyContent()));
        // The Ka-50 value has the wrong kind and the Tacview password is a credential: neither is kept.
        Assert.Equal("return {[\"plugins\"]={[\"Ka-50\"]={[\"Ka50RudderTrimmer\"]=true},[\"Tacview\"]={[\"tacviewRealTimeTelemetryPort\"]=\"42674\"}}}\n",
            Text(adapted.Parts[2].CopyContent()));
        // Twelve kept values in all: two in difficulty, six in graphics, two in sound and two in
        // plugins; format and the dropped values are not counted.
        Assert.Equal(12, adapted.SettingValues);
    }

    [Fact]
    public void CatalogTurnsUnreadableOrUnknownFilesIntoIssues()
    {
        // Each input must yield exactly one issue; Single fails on zero or several.
        string Issue(string path, string text) => Assert.Single(ConfigurationCatalog.Adapt(path, Bytes(text)).Issues).Code;
        // The right shape under the wrong top-level variable is unsupported.
        Assert.Equal("unsupported-options", Issue("Config/options.lua", "settings = { [\"graphics\"] = { [\"width\"] = 1 } }"));
        Assert.Equal("unsupported-syntax", Issue("Config/options.lua", "options = { [\"graphics\"] = "));
        // The port field accepted with one value in the options fixture is refused with this one.
        Assert.Equal("unsupported-special-setting", Issue("Config/options.lua", "options = { [\"plugins\"] = { [\"Tacview\"] = { [\"tacviewRealTimeTelemetryPort\"] = \"99999\" } } }"));
        Assert.Equal("unsupported-file", Issue("Config/autoexec.cfg", "log.set_output()"));
        // lang.cfg holds plain text: a path-like value is refused, while "en" with a line ending
        // below becomes a Gameplay part.
        Assert.Equal("unsupported-syntax", Issue("Config/lang.cfg", "../en"));
        // A layout that also assigns os is refused even though it has a viewport.
        Assert.Equal("unsupported-monitor-layout", Issue("Config/MonitorSetup/evil.lua", "os = { }\nViewports = { C = { x = 0 } }"));
        // A plugin flag given as a string is refused.
        Assert.Equal("unsupported-setting", Issue("Config/pluginsEnabled.lua", "pluginsEnabled = { [\"Tacview\"] = \"yes\" }"));
        var language = Assert.Single(ConfigurationCatalog.Adapt("Config/lang.cfg", Bytes("en\r\n")).Parts);
        Assert.Equal(BackupCategory.Gameplay, language.Category);
    }

    [Fact]
    public void BackupDocumentValidatesCoverageAndDecodesPastFourMiB()
    {
        var document = InputDocument();
        var coverage = BackupFormat.Validate(document);
        // Coverage is 8 files and 1 input folder. The 4 commands are pitch, weapon release and
        // gear twice. The 5 bindings are every removed or added key: JOY_Y, JOY_RY, JOY_BTN2, G,
        // G. There are 3 controllers.
        Assert.Equal((8, 1, 4, 5, 3, true), (coverage.Files, coverage.Contexts, coverage.Commands, coverage.Bindings, coverage.Controllers, coverage.Complete));
        // Declined is true when the first coverage falls short of the second; options alone carry
        // none of the input.
        Assert.True(BackupFormat.Declined(BackupFormat.Validate(Document(("Config/options.lua", Options))), coverage));
        // A part whose stored hash no longer matches its content makes validation throw.
        document.Parts[0].Hash = HashA;
        Assert.Throws<InvalidDataException>(() => BackupFormat.Validate(document));
        // Decode accepts an encoded document with more than four mebibytes of content and returns
        // it intact.
        var large = Wire.Encode(new BackupDocument { Parts = [new() { Path = "Config/View/Large.lua", Content = new byte[4 * 1024 * 1024] }] });
        Assert.Equal(4 * 1024 * 1024, BackupFormat.Decode<BackupDocument>(large).Parts[0].Content.Length);
    }

    [Fact]
    public void AreasRouteFilesToTheirSettingsScreenSection()
    {
        var document = InputDocument();
        // Controls keeps only parts under the input folder, carries both controller records and
        // still validates on its own.
        var controls = DcsSettingsAreas.Select(document, DcsSettingsArea.Controls);
        Assert.All(controls.Parts, p => Assert.StartsWith(Context, p.Path));
        Assert.Equal(2, controls.Controllers.Count);
        BackupFormat.Validate(controls);
        // System takes only the graphics section and no controllers.
        var system = DcsSettingsAreas.Select(document, DcsSettingsArea.System);
        Assert.Equal(("options/graphics.lua", 0), (Assert.Single(system.Parts).Path, system.Controllers.Count));
        // Routing goes by path as well as category: a miscellaneous option section and the
        // language file both land in Miscellaneous, presets in System, plugin options in Special.
        Assert.Equal(DcsSettingsArea.Miscellaneous, DcsSettingsAreas.Area(new() { Path = "options/miscellaneous.lua", Category = BackupCategory.Gameplay }));
        Assert.Equal(DcsSettingsArea.Miscellaneous, DcsSettingsAreas.Area(new() { Path = "Config/lang.cfg", Category = BackupCategory.Gameplay }));
        Assert.Equal(DcsSettingsArea.System, DcsSettingsAreas.Area(new() { Path = "Config/OptionsPresets/Low.lua", Category = BackupCategory.Presets }));
        Assert.Equal(DcsSettingsArea.Special, DcsSettingsAreas.Area(new() { Path = "options/plugins.lua", Category = BackupCategory.ModuleOptions }));
        // A selection whose Area no longer matches its parts fails validation.
        system.Area = DcsSettingsArea.Audio;
        Assert.Throws<InvalidDataException>(() => BackupFormat.Validate(system));
    }

    [Fact]
    public void MonitorLayoutFitsOnlyScreensThatHoldEveryViewport()
    {
        // The right viewport is the screen width minus 1920 wide. At 3840 it gets 1920 and fits,
        // at 1920 it gets zero width and fails, and at 0 it starts past the screen.
        Assert.True(DcsSettingsAreas.MonitorFits(Bytes(Layout), 3840, 1080));
        Assert.False(DcsSettingsAreas.MonitorFits(Bytes(Layout), 1920, 1080));
        Assert.False(DcsSettingsAreas.MonitorFits(Bytes(Layout), 0, 1080));
        Assert.Equal(18, MonitorLayoutData.Count(Bytes(Layout)));
        // A layout file adapts into one part classed as an environment choice.
        var part = Assert.Single(ConfigurationCatalog.Adapt("Config/MonitorSetup/Two screens.lua", Bytes(Layout)).Parts);
        Assert.Equal((BackupCategory.MonitorLayouts, RestoreClass.EnvironmentChoice), (part.Category, part.RestoreClass));
        // Refused in turn: no viewports, Viewports assigned twice, a call as a value, a repeated
        // field and an unclosed string.
        foreach (var bad in new[] { "name = 'no viewports'", "Viewports = { C = { x = 0 } }\nViewports = { }", "Viewports = { C = { x = dofile('x') } }",
            "Viewports = { C = { x = 0, x = 1 } }", "Viewports = { C = { x = 'unclosed } }" })
            Assert.False(MonitorLayoutData.Valid(Bytes(bad)), bad);
        // A viewport missing a size, or starting left of the screen, never fits.
        Assert.False(MonitorLayoutData.Fits(Bytes("Viewports = { C = { x = 0, y = 0, width = 100 } }"), 1920, 1080));
        Assert.False(MonitorLayoutData.Fits(Bytes("Viewports = { C = { x = -1, y = 0, width = 100, height = 100 } }"), 1920, 1080));
    }

    [Fact]
    public void ControllerPlanMatchesSavedDevicesToAttachedOnes()
    {
        // D is saved with product B and capability A; E has no saved record at all.
        const string D = "11111111-2222-3333-4444-555555555555", E = "22222222-2222-3333-4444-555555555555";
        var document = new BackupDocument
        {
            Parts = [.. new[] { Stick, Throttle, "Pedals {" + D + "}", "Other {" + E + "}" }.Select(n => new BackupPayload { Path = Context + "joystick/" + n + ".diff.lua" })],
            Controllers = [new() { Instance = A.ToLowerInvariant(), Product = ProductA, CapabilityHash = HashA }, new() { Instance = B, Product = ProductB, CapabilityHash = HashB },
                new() { Instance = D, Product = ProductB, CapabilityHash = HashA }],
        };
        BackupHardwareDevice Attached(string instance, string product, string hash) => new() { Instance = instance, Product = product, CapabilityHash = hash, Name = "Device" };
        // A matches exactly. C shares product and capability with saved B under a new instance.
        // Two attached devices look like D, so D has no unique match, and E's device is not
        // attached.
        var rows = ControllerRestorePlan.Rows(document, [Attached(A, ProductA, HashA), Attached(C, ProductB, HashB),
            Attached(Guid.NewGuid().ToString(), ProductB, HashA), Attached(Guid.NewGuid().ToString(), ProductB, HashA)]);
        // Rows follow the order of the joystick parts, one match text each.
        Assert.Equal(["Gerät und Fähigkeiten stimmen überein", "Gleiches Produkt, neue Gerätekennung", "Nicht eindeutig zugeordnet · wird übersprungen",
            "Nicht angeschlossen · wird übersprungen"], rows.Select(r => r.Match));
        // The row keeps the saved lower-case instance but suggests the attached one. SavedName is
        // taken from the name before the braces in the path, since that record has no name.
        Assert.Equal((A.ToLowerInvariant(), "Saitek X52", A), (rows[0].Instance, rows[0].SavedName, rows[0].Suggested!.Instance));
        Assert.Equal(C, rows[1].Suggested!.Instance);
        Assert.Null(rows[2].Suggested);
        Assert.Null(rows[3].Suggested);
    }

    [Fact]
    public void ControllerReferencesFollowTheRemappedDevice()
    {
        // The mapping ignores case and is keyed by the saved instance.
        var mapping = new Dictionary<string, BackupHardwareDevice>(StringComparer.OrdinalIgnoreCase)
        { [A.ToLowerInvariant()] = new() { Instance = C, Product = ProductA, Name = "Saitek X52 Pro" } };
        // The renamed file uses the attached device's name with its instance upper-cased in
        // braces.
        var renamed = "Saitek X52 Pro {" + C.ToUpperInvariant() + "}";
        Assert.Equal(Context + "joystick/" + renamed + ".diff.lua", ControllerRestorePlan.Target(Context + "joystick/" + Stick + ".diff.lua", mapping));
        // A path without a braced instance comes back unchanged.
        Assert.Equal(Context + "keyboard/Keyboard.diff.lua", ControllerRestorePlan.Target(Context + "keyboard/Keyboard.diff.lua", mapping));
        // The rewritten text is canonical without local. Only the mapped stick reference changes;
        // the throttle, absent from the mapping, keeps its name.
        var modifiers = Text(ControllerRestorePlan.References(Context + "modifiers.lua", Bytes(Modifiers), mapping));
        Assert.StartsWith("modifiers = {", modifiers);
        Assert.Contains("[\"device\"]=\"" + renamed + "\"", modifiers);
        Assert.Contains("[\"device\"]=\"" + Throttle + "\"", modifiers);
        // Device names used as table keys are renamed as well.
        var disabled = Bytes("return { [\"" + Stick + "\"] = true }");
        Assert.Equal("return {[\"" + renamed + "\"]=true}\n", Text(ControllerRestorePlan.References(Context + "disabled.lua", disabled, mapping)));
        var untouched = Bytes("return { [\"Keyboard\"] = true }");
        // When nothing changes, the same byte array comes back rather than rewritten text.
        Assert.Same(untouched, ControllerRestorePlan.References(Context + "disabled.lua", untouched, mapping));
        // Two saved names landing on one attached device, or a device name that cannot be a file name, stop the restore.
        Assert.Throws<InvalidDataException>(() => ControllerRestorePlan.References(Context + "disabled.lua", Bytes("return { [\"" + Stick + "\"] = true, [\"" + renamed + "\"] = false }"), mapping));
        // Keyed by upper-case A, this entry replaces the lower-case one, because the dictionary
        // ignores case.
        mapping[A] = new() { Instance = C, Name = "bad/name" };
        Assert.Throws<InvalidDataException>(() => ControllerRestorePlan.Target(Context + "joystick/" + Stick + ".diff.lua", mapping));
    }

    [Fact]
    public void PreviewAttachedComposesAreasRemapsControllersAndDropsMissingHardware()
    {
        // Each run gets its own profile folder with one module entry, and the folder is deleted
        // whatever the outcome.
        var profile = TempFolder();
        try
        {
            Directory.CreateDirectory(Path.Combine(profile, "Mods", "aircraft", "Ka-50"));
            // The entry marks that module as installed, so its option survives, while the other
            // plugin is listed as a skipped application.
            File.WriteAllText(Path.Combine(profile, "Mods", "aircraft", "Ka-50", "entry.lua"), "declare_plugin(\"Ka-50\", { installed = true })");
            var input = InputDocument();
            var settings = Document(("Config/options.lua", Options), ("Config/MonitorSetup/Two screens.lua", Layout));
            BackupPoint inputPoint = Point(input), settingsPoint = Point(settings);
            // A 3840 by 1080 desktop fits the two-screen layout, but the saved 2560x1440
            // resolution is not among the display modes. Graphics therefore keeps only the monitor
            // setup and visibility range.
            var hardware = new AttachedHardware { DesktopWidth = 3840, DesktopHeight = 1080,
                Controllers = [new() { Instance = C, Product = ProductA, Name = "Saitek X52 Pro", CapabilityHash = HashA }] };
            hardware.DisplayModes.Add("3840x1080");
            var preview = new ConfigurationRestore(profile, null!, () => []).PreviewAttached(profile,
                [new(DcsSettingsArea.Controls, inputPoint, input), new(DcsSettingsArea.System, settingsPoint, settings),
                 new(DcsSettingsArea.Audio, settingsPoint, settings), new(DcsSettingsArea.Special, settingsPoint, settings)], () => hardware);
            var renamed = "Saitek X52 Pro {" + C.ToUpperInvariant() + "}";
            // The option sections map back to one options.lua path; the throttle diff is absent.
            Assert.Equal(new[] { Context + "joystick/" + renamed + ".diff.lua", Context + "keyboard/Keyboard.diff.lua", Context + "modifiers.lua",
                "Config/MonitorSetup/Two screens.lua", "Config/options.lua" }.Order(), preview.Paths.Order());
            Assert.Equal(new[] { inputPoint.Id, settingsPoint.Id }, preview.SourcePoints.Select(p => p.Id));
            // Skipped entries are the audio output device, the unattached input devices, the
            // unavailable resolution and the throttle diff file.
            Assert.Equal(["Audiogerät: Speakers (Realtek)", "Nicht angeschlossene Eingabegeräte", "Nicht verfügbare Bildschirmauflösung", Throttle + ".diff.lua"], preview.SkippedDevices);
            Assert.Equal(["Tacview"], preview.SkippedApplications);
            string Content(string path) => Text(preview.Document.Parts.Single(p => p.Path == path).Content);
            // The throttle modifier is dropped because its device is not attached; the keyboard
            // one stays.
            Assert.Equal("modifiers = {[\"JOY_BTN3\"]={[\"device\"]=\"" + renamed + "\",[\"key\"]=\"JOY_BTN3\",[\"switch\"]=false},"
                + "[\"RAlt\"]={[\"device\"]=\"Keyboard\",[\"key\"]=\"RAlt\",[\"switch\"]=false}}\n", Content(Context + "modifiers.lua"));
            Assert.Equal("return {[\"graphics\"]={[\"multiMonitorSetup\"]=\"Two screens\",[\"visibRange\"]=\"High\"}}\n", Content("options/graphics.lua"));
            // Sound keeps the volume but drops the output device name.
            Assert.Equal("return {[\"sound\"]={[\"volume\"]=80}}\n", Content("options/sound.lua"));
            // The section of the plugin that is not installed is removed.
            Assert.Equal("return {[\"plugins\"]={[\"Ka-50\"]={[\"Ka50RudderTrimmer\"]=true}}}\n", Content("options/plugins.lua"));
        }
        finally { Directory.Delete(profile, true); }
    }

    [Fact]
    public void RestoreSelectionRefusesSourcesThatDoNotMatchTheirPoint()
    {
        var input = InputDocument();
        var point = Point(input);
        // A matching point composes into the four Controls parts and both controller records.
        var composed = BackupRestoreSelection.Compose([new(DcsSettingsArea.Controls, point, input)]);
        Assert.Equal(4, composed.Parts.Count);
        Assert.Equal(2, composed.Controllers.Count);
        var other = InputDocument();
        other.ProfileLabel = "Someone else";
        // Only the label differs, yet the hash no longer matches the point.
        Assert.Throws<InvalidDataException>(() => BackupRestoreSelection.Compose([new(DcsSettingsArea.Controls, point, other)]));
        // The same area listed twice is refused.
        Assert.Throws<InvalidDataException>(() => BackupRestoreSelection.Compose([new(DcsSettingsArea.Controls, point, input), new(DcsSettingsArea.Controls, point, input)]));
        // Asking for VR from a document with no VR parts is refused.
        Assert.Throws<InvalidDataException>(() => BackupRestoreSelection.Compose([new(DcsSettingsArea.VR, point, input)]));
        point.Area = DcsSettingsArea.System;
        // A point tagged with another area no longer fits a Controls request.
        Assert.Throws<InvalidDataException>(() => BackupRestoreSelection.Compose([new(DcsSettingsArea.Controls, point, input)]));
    }

    [Fact]
    public void PreviewRestoresChosenCategoriesAndHoldsHardwareBoundPartsUntilConfirmed()
    {
        var document = InputDocument();
        // Only the stick is attached, under its saved instance, product and capability.
        var restore = new ConfigurationRestore(Path.GetTempPath(), null!,
            () => [new() { Instance = A, Product = ProductA, Name = "Saitek X52", CapabilityHash = HashA }]);
        // Without confirmation the hardware-bound joystick diffs are held back and listed as
        // skipped; the keyboard and modifiers still restore.
        var unconfirmed = restore.Preview("profile", document, [BackupCategory.Input], false);
        Assert.Equal([Context + "keyboard/Keyboard.diff.lua", Context + "modifiers.lua"], unconfirmed.Paths);
        Assert.Equal([Stick + ".diff.lua", Throttle + ".diff.lua"], unconfirmed.SkippedDevices);
        // Once confirmed, the attached stick's diff restores while the unattached throttle stays
        // skipped.
        var confirmed = restore.Preview("profile", document, [BackupCategory.Input, BackupCategory.Graphics, BackupCategory.Audio], true);
        Assert.Equal([Context + "joystick/" + Stick + ".diff.lua", Context + "keyboard/Keyboard.diff.lua", Context + "modifiers.lua", "Config/options.lua"], confirmed.Paths);
        Assert.Equal([Throttle + ".diff.lua"], confirmed.SkippedDevices);
        // Graphics and audio return as one options.lua path but remain two parts in the document.
        Assert.Equal(2, confirmed.Document.Parts.Count(p => p.Path.StartsWith("options/")));
    }

    [Fact]
    public void SafetyPolicyAdmitsOnlyBackupsThatCannotReplaceBetterData()
    {
        // Defaults: hash 'a', 5 files, 10 commands, complete, classified and 3 settings; each case
        // changes one of these.
        ConfigurationQuality Quality(char hash = 'a', int files = 5, int commands = 10, bool complete = true, bool classified = true, int settings = 3)
            => new(new string(hash, 64), files, 1, commands, 1, complete, classified, settings);
        BackupAdmission Evaluate(ConfigurationQuality candidate, ConfigurationQuality? reference, bool confirmed = true, bool fresh = false, bool epoch = true, bool history = true)
            => BackupSafetyPolicy.Evaluate(candidate, reference!, confirmed, fresh, epoch, history);
        var reference = Quality();
        // A changed hash with confirmed inventory, epoch and history needs server validation; so
        // does one with no reference and no history.
        Assert.Equal(BackupAdmission.RequiresServerValidation, Evaluate(Quality('b'), reference));
        Assert.Equal(BackupAdmission.RequiresServerValidation, Evaluate(Quality('b'), null, history: false));
        // An identical hash counts as unchanged.
        Assert.Equal(BackupAdmission.Unchanged, Evaluate(Quality(), reference));
        // An unconfirmed server inventory means waiting.
        Assert.Equal(BackupAdmission.WaitForServerInventory, Evaluate(Quality('b'), reference, confirmed: false));
        // Missing history, a changed epoch, a fresh install, or no reference despite history all
        // call for recovery.
        Assert.Equal(BackupAdmission.RecoveryRequired, Evaluate(Quality('b'), reference, history: false));
        Assert.Equal(BackupAdmission.RecoveryRequired, Evaluate(Quality('b'), reference, epoch: false));
        Assert.Equal(BackupAdmission.RecoveryRequired, Evaluate(Quality('b'), reference, fresh: true));
        Assert.Equal(BackupAdmission.RecoveryRequired, Evaluate(Quality('b'), null));
        // An unclassified or incomplete candidate cannot be admitted.
        Assert.Equal(BackupAdmission.CoverageIncomplete, Evaluate(Quality('b', classified: false), reference));
        Assert.Equal(BackupAdmission.CoverageIncomplete, Evaluate(Quality('b', complete: false), reference));
        // An incomplete reference calls for recovery rather than server validation.
        Assert.Equal(BackupAdmission.RecoveryRequired, Evaluate(Quality('b'), Quality(complete: false)));
        // Fewer files (4 against 5) or fewer settings (2 against 3) than the reference call for
        // recovery.
        Assert.Equal(BackupAdmission.RecoveryRequired, Evaluate(Quality('b', files: 4), reference));
        Assert.Equal(BackupAdmission.RecoveryRequired, Evaluate(Quality('b', settings: 2), reference));
        // With no commands, no settings and no history, there is nothing personal to back up.
        Assert.Equal(BackupAdmission.NoPersonalConfiguration, Evaluate(Quality('b', commands: 0, settings: 0), null, history: false));
    }

    [Fact]
    public void RetentionKeepsThirtyDaysInBerlinTimeAndTheNewestPointPerArea()
    {
        // Berlin runs one hour ahead of UTC in winter and two in summer.
        Assert.Equal("2026-01-15", BackupRetention.Day(new DateTimeOffset(2026, 1, 15, 22, 30, 0, TimeSpan.Zero)));
        // At 22:30 UTC in summer it is already the next day in Berlin.
        Assert.Equal("2026-07-02", BackupRetention.Day(new DateTimeOffset(2026, 7, 1, 22, 30, 0, TimeSpan.Zero)));
        // The oldest kept day is 29 days before the local day, so thirty days count inclusively.
        Assert.Equal("2026-06-03", BackupRetention.OldestDay(new DateTimeOffset(2026, 7, 1, 22, 30, 0, TimeSpan.Zero)));
        var now = new DateTimeOffset(2026, 7, 1, 12, 0, 0, TimeSpan.Zero);
        // The cutoff is exactly thirty days before now.
        var cutoff = now.AddDays(-30).ToUnixTimeSeconds();
        BackupPoint At(string id, long revision, long captured, DcsSettingsArea? area = null)
            => new() { Id = id, Device = "rig", Profile = "pilot", Revision = revision, CapturedUtc = captured, Area = area };
        // A point exactly at the cutoff stays, and one second earlier expires. Of the two old
        // audio points, the newer stays as that area's newest.
        var points = new[] { At("boundary", 1, cutoff), At("expired", 0, cutoff - 1), At("newest", 2, now.ToUnixTimeSeconds()),
            At("old audio", 1, cutoff - 86400 * 60, DcsSettingsArea.Audio), At("older audio", 0, cutoff - 86400 * 61, DcsSettingsArea.Audio) };
        Assert.Equal(["expired", "older audio"], BackupRetention.Expired(points, now));
        // A capture keeps one queue name across days; without one, each day and area queues apart.
        var capture = Wire.RandomId();
        // The same capture and area give one name on different days; a different area, or a
        // different day without a capture, gives another.
        Assert.Equal(BackupCoordinator.PendingName("2026-07-01", DcsSettingsArea.Audio, capture), BackupCoordinator.PendingName("2026-07-02", DcsSettingsArea.Audio, capture));
        Assert.NotEqual(BackupCoordinator.PendingName("2026-07-01", DcsSettingsArea.Audio, capture), BackupCoordinator.PendingName("2026-07-01", DcsSettingsArea.VR, capture));
        Assert.NotEqual(BackupCoordinator.PendingName("2026-07-01", null, null), BackupCoordinator.PendingName("2026-07-02", null, null));
        Assert.NotEqual(BackupCoordinator.PendingName("2026-07-01", null, null), BackupCoordinator.PendingName("2026-07-01", DcsSettingsArea.Audio, null));
    }

    [Fact]
    public void ModuleCatalogUsesTheShippedFieldLists()
    {
        // Fields are allowed per module: another module's field and an unknown module are refused.
        Assert.True(ModuleOptionCatalog.Allows("F-16C", "CockpitShake"));
        Assert.False(ModuleOptionCatalog.Allows("F-16C", "Ka50RudderTrimmer"));
        Assert.False(ModuleOptionCatalog.Allows("Unknown", "CockpitShake"));
        // Accepts also checks the value's kind: a string is refused where a number parsed from Lua
        // is accepted, and another field accepts a string.
        Assert.False(ModuleOptionCatalog.Accepts("Mi-8MTV2", "Mi8TrimmingMethod", LuaValue.StringValue("1")));
        Assert.True(ModuleOptionCatalog.Accepts("Mi-8MTV2", "Mi8TrimmingMethod", LuaData.Parse(Bytes("return { 1 }")).Value.Fields["1"]));
        Assert.True(ModuleOptionCatalog.Accepts("F-16C", "CPLocalList", LuaValue.StringValue("default")));
        // Option names are checked per section.
        Assert.True(ModuleOptionCatalog.Option("miscellaneous", "headmove"));
        Assert.False(ModuleOptionCatalog.Option("graphics", "headmove"));
        LuaValue Value(string lua) => LuaData.Parse(Bytes("return { v = " + lua + " }")).Value.Fields["v"];
        // Credential fields are recognised by plugin and field name.
        Assert.True(SpecialSettingsData.Credential("Twitch2DCS", "oauth"));
        // A remote control port value is refused as a number and as a string.
        Assert.False(SpecialSettingsData.Accepts("Tacview", "tacviewRemoteControlPort", Value("42675")));
        Assert.False(SpecialSettingsData.Accepts("Tacview", "tacviewRemoteControlPort", Value("\"0\"")));
        // A colour table with r, g and b is accepted; one lacking g and b but adding a is refused.
        Assert.True(SpecialSettingsData.Accepts("Twitch2DCS", "selfColor", Value("{ r = 1, g = 0.5, b = 0 }")));
        Assert.False(SpecialSettingsData.Accepts("Twitch2DCS", "selfColor", Value("{ r = 1, a = 0 }")));
        // A newline inside a name value is refused.
        Assert.False(SpecialSettingsData.Accepts("Twitch2DCS", "username", Value("\"a\\nb\"")));
        // Srs accepts a config with known fields, and refuses one holding a server password or
        // using another variable name.
        Assert.True(SpecialSettingsData.Srs(LuaData.Parse(Bytes("config = { mode = \"overlay\", windowPosition = { x = 10, y = 20 } }"))));
        Assert.False(SpecialSettingsData.Srs(LuaData.Parse(Bytes("config = { serverPassword = \"x\" }"))));
        Assert.False(SpecialSettingsData.Srs(LuaData.Parse(Bytes("settings = { mode = \"overlay\" }"))));
    }
}
