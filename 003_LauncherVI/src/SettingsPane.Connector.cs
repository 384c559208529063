/*
 * Assigns the pane's named interface objects to fields and attaches its event handlers, keyed by
 * numeric connection ids. Connect receives an id and an object and dispatches to the matching
 * per-id method. That method converts the object with WinRT As<T> to the expected type, stores it
 * and, for interactive controls, subscribes handlers. No per-id method reads or writes another
 * id's field, so calls may come in any order, but each field stays unassigned until its own id has
 * been passed in. Several controls share handlers, and every call ends by setting _contentLoaded
 * to true.
 */
using Microsoft.UI.Xaml.Controls;
using Microsoft.UI.Xaml.Media;
using Microsoft.UI.Xaml.Shapes;
using WinRT;

namespace LauncherVI;

public sealed partial class SettingsPane : UserControl
{
    /// <summary>
    /// Entry point for all wiring: one call handles exactly one id and its object. The work is
    /// delegated to a private method per id, so each id touches only its own field and handlers.
    /// Calling it again with an id that was already handled reassigns the field and adds the event
    /// subscriptions a second time, so those handlers would then run twice per event.
    /// </summary>
    public void Connect(int connectionId, object target)
    {
        // The ids covered are 1, 9 through 245 and 249 through 316. Ids 2 to 8, 246 to 248 and any
        // other value match no case and fall straight through to the flag assignment below, with
        // no field set and no handler attached.
        switch (connectionId)
        {
            // Id 1 is the only case whose target is the pane itself. Its handlers are attached to
            // the object passed in, and no field receives it.
            case 1: Connect_1(target); break;
            // Numbering resumes at 9 here. The missing ids 2 to 8 have no case, so passing them is
            // harmless and only sets the loaded flag.
            case 9: Connect_9(target); break;
            case 10: Connect_10(target); break;
            case 11: Connect_11(target); break;
            case 12: Connect_12(target); break;
            case 13: Connect_13(target); break;
            case 14: Connect_14(target); break;
            case 15: Connect_15(target); break;
            case 16: Connect_16(target); break;
            case 17: Connect_17(target); break;
            case 18: Connect_18(target); break;
            case 19: Connect_19(target); break;
            case 20: Connect_20(target); break;
            case 21: Connect_21(target); break;
            case 22: Connect_22(target); break;
            case 23: Connect_23(target); break;
            case 24: Connect_24(target); break;
            case 25: Connect_25(target); break;
            case 26: Connect_26(target); break;
            case 27: Connect_27(target); break;
            case 28: Connect_28(target); break;
            case 29: Connect_29(target); break;
            case 30: Connect_30(target); break;
            case 31: Connect_31(target); break;
            case 32: Connect_32(target); break;
            case 33: Connect_33(target); break;
            case 34: Connect_34(target); break;
            case 35: Connect_35(target); break;
            case 36: Connect_36(target); break;
            case 37: Connect_37(target); break;
            case 38: Connect_38(target); break;
            case 39: Connect_39(target); break;
            case 40: Connect_40(target); break;
            case 41: Connect_41(target); break;
            case 42: Connect_42(target); break;
            case 43: Connect_43(target); break;
            case 44: Connect_44(target); break;
            case 45: Connect_45(target); break;
            case 46: Connect_46(target); break;
            case 47: Connect_47(target); break;
            case 48: Connect_48(target); break;
            case 49: Connect_49(target); break;
            case 50: Connect_50(target); break;
            case 51: Connect_51(target); break;
            case 52: Connect_52(target); break;
            case 53: Connect_53(target); break;
            case 54: Connect_54(target); break;
            case 55: Connect_55(target); break;
            case 56: Connect_56(target); break;
            case 57: Connect_57(target); break;
            case 58: Connect_58(target); break;
            case 59: Connect_59(target); break;
            case 60: Connect_60(target); break;
            case 61: Connect_61(target); break;
            case 62: Connect_62(target); break;
            case 63: Connect_63(target); break;
            case 64: Connect_64(target); break;
            case 65: Connect_65(target); break;
            case 66: Connect_66(target); break;
            case 67: Connect_67(target); break;
            case 68: Connect_68(target); break;
            case 69: Connect_69(target); break;
            case 70: Connect_70(target); break;
            case 71: Connect_71(target); break;
            case 72: Connect_72(target); break;
            case 73: Connect_73(target); break;
            case 74: Connect_74(target); break;
            case 75: Connect_75(target); break;
            case 76: Connect_76(target); break;
            case 77: Connect_77(target); break;
            case 78: Connect_78(target); break;
            case 79: Connect_79(target); break;
            case 80: Connect_80(target); break;
            case 81: Connect_81(target); break;
            case 82: Connect_82(target); break;
            case 83: Connect_83(target); break;
            case 84: Connect_84(target); break;
            case 85: Connect_85(target); break;
            case 86: Connect_86(target); break;
            case 87: Connect_87(target); break;
            case 88: Connect_88(target); break;
            case 89: Connect_89(target); break;
            case 90: Connect_90(target); break;
            case 91: Connect_91(target); break;
            case 92: Connect_92(target); break;
            case 93: Connect_93(target); break;
            case 94: Connect_94(target); break;
            case 95: Connect_95(target); break;
            case 96: Connect_96(target); break;
            case 97: Connect_97(target); break;
            case 98: Connect_98(target); break;
            case 99: Connect_99(target); break;
            case 100: Connect_100(target); break;
            case 101: Connect_101(target); break;
            case 102: Connect_102(target); break;
            case 103: Connect_103(target); break;
            case 104: Connect_104(target); break;
            case 105: Connect_105(target); break;
            case 106: Connect_106(target); break;
            case 107: Connect_107(target); break;
            case 108: Connect_108(target); break;
            case 109: Connect_109(target); break;
            case 110: Connect_110(target); break;
            case 111: Connect_111(target); break;
            case 112: Connect_112(target); break;
            case 113: Connect_113(target); break;
            case 114: Connect_114(target); break;
            case 115: Connect_115(target); break;
            case 116: Connect_116(target); break;
            case 117: Connect_117(target); break;
            case 118: Connect_118(target); break;
            case 119: Connect_119(target); break;
            case 120: Connect_120(target); break;
            case 121: Connect_121(target); break;
            case 122: Connect_122(target); break;
            case 123: Connect_123(target); break;
            case 124: Connect_124(target); break;
            case 125: Connect_125(target); break;
            case 126: Connect_126(target); break;
            case 127: Connect_127(target); break;
            case 128: Connect_128(target); break;
            case 129: Connect_129(target); break;
            case 130: Connect_130(target); break;
            case 131: Connect_131(target); break;
            case 132: Connect_132(target); break;
            case 133: Connect_133(target); break;
            case 134: Connect_134(target); break;
            case 135: Connect_135(target); break;
            case 136: Connect_136(target); break;
            case 137: Connect_137(target); break;
            case 138: Connect_138(target); break;
            case 139: Connect_139(target); break;
            case 140: Connect_140(target); break;
            case 141: Connect_141(target); break;
            case 142: Connect_142(target); break;
            case 143: Connect_143(target); break;
            case 144: Connect_144(target); break;
            case 145: Connect_145(target); break;
            case 146: Connect_146(target); break;
            case 147: Connect_147(target); break;
            case 148: Connect_148(target); break;
            case 149: Connect_149(target); break;
            case 150: Connect_150(target); break;
            case 151: Connect_151(target); break;
            case 152: Connect_152(target); break;
            case 153: Connect_153(target); break;
            case 154: Connect_154(target); break;
            case 155: Connect_155(target); break;
            case 156: Connect_156(target); break;
            case 157: Connect_157(target); break;
            case 158: Connect_158(target); break;
            case 159: Connect_159(target); break;
            case 160: Connect_160(target); break;
            case 161: Connect_161(target); break;
            case 162: Connect_162(target); break;
            case 163: Connect_163(target); break;
            case 164: Connect_164(target); break;
            case 165: Connect_165(target); break;
            case 166: Connect_166(target); break;
            case 167: Connect_167(target); break;
            case 168: Connect_168(target); break;
            case 169: Connect_169(target); break;
            case 170: Connect_170(target); break;
            case 171: Connect_171(target); break;
            case 172: Connect_172(target); break;
            case 173: Connect_173(target); break;
            case 174: Connect_174(target); break;
            case 175: Connect_175(target); break;
            case 176: Connect_176(target); break;
            case 177: Connect_177(target); break;
            case 178: Connect_178(target); break;
            case 179: Connect_179(target); break;
            case 180: Connect_180(target); break;
            case 181: Connect_181(target); break;
            case 182: Connect_182(target); break;
            case 183: Connect_183(target); break;
            case 184: Connect_184(target); break;
            case 185: Connect_185(target); break;
            case 186: Connect_186(target); break;
            case 187: Connect_187(target); break;
            case 188: Connect_188(target); break;
            case 189: Connect_189(target); break;
            case 190: Connect_190(target); break;
            case 191: Connect_191(target); break;
            case 192: Connect_192(target); break;
            case 193: Connect_193(target); break;
            case 194: Connect_194(target); break;
            case 195: Connect_195(target); break;
            case 196: Connect_196(target); break;
            case 197: Connect_197(target); break;
            case 198: Connect_198(target); break;
            case 199: Connect_199(target); break;
            case 200: Connect_200(target); break;
            case 201: Connect_201(target); break;
            case 202: Connect_202(target); break;
            case 203: Connect_203(target); break;
            case 204: Connect_204(target); break;
            case 205: Connect_205(target); break;
            case 206: Connect_206(target); break;
            case 207: Connect_207(target); break;
            case 208: Connect_208(target); break;
            case 209: Connect_209(target); break;
            case 210: Connect_210(target); break;
            case 211: Connect_211(target); break;
            case 212: Connect_212(target); break;
            case 213: Connect_213(target); break;
            case 214: Connect_214(target); break;
            case 215: Connect_215(target); break;
            case 216: Connect_216(target); break;
            case 217: Connect_217(target); break;
            case 218: Connect_218(target); break;
            case 219: Connect_219(target); break;
            case 220: Connect_220(target); break;
            case 221: Connect_221(target); break;
            case 222: Connect_222(target); break;
            case 223: Connect_223(target); break;
            case 224: Connect_224(target); break;
            case 225: Connect_225(target); break;
            case 226: Connect_226(target); break;
            case 227: Connect_227(target); break;
            case 228: Connect_228(target); break;
            case 229: Connect_229(target); break;
            case 230: Connect_230(target); break;
            case 231: Connect_231(target); break;
            case 232: Connect_232(target); break;
            case 233: Connect_233(target); break;
            case 234: Connect_234(target); break;
            case 235: Connect_235(target); break;
            case 236: Connect_236(target); break;
            case 237: Connect_237(target); break;
            case 238: Connect_238(target); break;
            case 239: Connect_239(target); break;
            case 240: Connect_240(target); break;
            case 241: Connect_241(target); break;
            case 242: Connect_242(target); break;
            case 243: Connect_243(target); break;
            case 244: Connect_244(target); break;
            case 245: Connect_245(target); break;
            // Numbering resumes at 249 here. Ids 246 to 248 have no case, so they do nothing
            // except reach the loaded flag below.
            case 249: Connect_249(target); break;
            case 250: Connect_250(target); break;
            case 251: Connect_251(target); break;
            case 252: Connect_252(target); break;
            case 253: Connect_253(target); break;
            case 254: Connect_254(target); break;
            case 255: Connect_255(target); break;
            case 256: Connect_256(target); break;
            case 257: Connect_257(target); break;
            case 258: Connect_258(target); break;
            case 259: Connect_259(target); break;
            case 260: Connect_260(target); break;
            case 261: Connect_261(target); break;
            case 262: Connect_262(target); break;
            case 263: Connect_263(target); break;
            case 264: Connect_264(target); break;
            case 265: Connect_265(target); break;
            case 266: Connect_266(target); break;
            case 267: Connect_267(target); break;
            case 268: Connect_268(target); break;
            case 269: Connect_269(target); break;
            case 270: Connect_270(target); break;
            case 271: Connect_271(target); break;
            case 272: Connect_272(target); break;
            case 273: Connect_273(target); break;
            case 274: Connect_274(target); break;
            case 275: Connect_275(target); break;
            case 276: Connect_276(target); break;
            case 277: Connect_277(target); break;
            case 278: Connect_278(target); break;
            case 279: Connect_279(target); break;
            case 280: Connect_280(target); break;
            case 281: Connect_281(target); break;
            case 282: Connect_282(target); break;
            case 283: Connect_283(target); break;
            case 284: Connect_284(target); break;
            case 285: Connect_285(target); break;
            case 286: Connect_286(target); break;
            case 287: Connect_287(target); break;
            case 288: Connect_288(target); break;
            case 289: Connect_289(target); break;
            case 290: Connect_290(target); break;
            case 291: Connect_291(target); break;
            case 292: Connect_292(target); break;
            case 293: Connect_293(target); break;
            case 294: Connect_294(target); break;
            case 295: Connect_295(target); break;
            case 296: Connect_296(target); break;
            case 297: Connect_297(target); break;
            case 298: Connect_298(target); break;
            case 299: Connect_299(target); break;
            case 300: Connect_300(target); break;
            case 301: Connect_301(target); break;
            case 302: Connect_302(target); break;
            case 303: Connect_303(target); break;
            case 304: Connect_304(target); break;
            case 305: Connect_305(target); break;
            case 306: Connect_306(target); break;
            case 307: Connect_307(target); break;
            case 308: Connect_308(target); break;
            case 309: Connect_309(target); break;
            case 310: Connect_310(target); break;
            case 311: Connect_311(target); break;
            case 312: Connect_312(target); break;
            case 313: Connect_313(target); break;
            case 314: Connect_314(target); break;
            case 315: Connect_315(target); break;
            case 316: Connect_316(target); break;
        }
        // Runs after every call, whether or not the id matched a case. The flag is therefore true
        // as soon as the first Connect returns, even if most fields are still unassigned, so it
        // cannot be used to tell whether a particular field is ready.
        _contentLoaded = true;
    }

    /// <summary>
    /// Wires the pane-level input and layout events. The handlers go on the converted local rather
    /// than a field, because the pane is reached through this anyway.
    /// </summary>
    private void Connect_1(object target)
    {
        // The target must be a UserControl, matching the pane's own base type; any other object
        // makes the conversion throw before any handler is attached.
        var element = target.As<UserControl>();
        // PreviewKeyDown and PreviewKeyUp tunnel from the root toward the focused element. The
        // pane therefore sees each key before the text boxes, combo boxes and child panes inside
        // it do.
        element.PreviewKeyDown += Pane_PreviewKeyDown;
        element.PreviewKeyUp += Pane_PreviewKeyUp;
        // SizeChanged is raised after layout whenever the pane's actual width or height changes.
        // Connect_13 wires DetailHost to a separate size handler, so pane-wide and detail-area
        // resizes reach different methods.
        element.SizeChanged += Pane_SizeChanged;
    }

    /// <summary>
    /// Stored only, with no events. Code that reads OverlayRoot before id 9 has been connected
    /// finds it unassigned.
    /// </summary>
    private void Connect_9(object target) => OverlayRoot = target.As<Grid>();

    /// <summary>
    /// The backdrop is the only Grid in the pane that takes a tap handler. Taps on it go to
    /// Backdrop_Tapped, not to the pane-level key or size handlers.
    /// </summary>
    private void Connect_10(object target)
    {
        Backdrop = target.As<Grid>();
        // The subscription reads the field assigned on the line above, so the assignment has to
        // stay first; swapping the two lines would subscribe on whatever the field held before.
        Backdrop.Tapped += Backdrop_Tapped;
    }

    /// <summary>
    /// Kept as a field with no events. Only DrawerTranslation, id 12, is stored alongside it for
    /// movement.
    /// </summary>
    private void Connect_11(object target) => DrawerHost = target.As<Grid>();

    /// <summary>
    /// Transforms are stored only. Nothing in Connect sets their offsets, and the same holds for
    /// PaneTranslation, PageTranslation and the five per-section translations further down.
    /// </summary>
    private void Connect_12(object target) => DrawerTranslation = target.As<TranslateTransform>();

    /// <summary>
    /// The detail area gets its own size handler, separate from the pane-wide one attached under id
    /// 1. A resize of one area can therefore be handled without the other, and both fire when a
    /// pane resize also resizes this grid.
    /// </summary>
    private void Connect_13(object target)
    {
        DetailHost = target.As<Grid>();
        // As with the backdrop, this reads the field just assigned, so the assignment must come
        // before the subscription.
        DetailHost.SizeChanged += DetailHost_SizeChanged;
    }

    /// <summary>
    /// Stored only. PaneAcrylic, id 101, is a separate brush reference and is not read from this
    /// border here.
    /// </summary>
    private void Connect_14(object target) => PaneSurface = target.As<Border>();

    private void Connect_15(object target) => PaneTranslation = target.As<TranslateTransform>();

    private void Connect_16(object target) => NavigationSurface = target.As<Border>();

    /// <summary>
    /// Stored only, with no events. The heading text and back button it presumably holds are
    /// connected later as ids 98 to 100.
    /// </summary>
    private void Connect_17(object target) => PaneHeader = target.As<Grid>();

    /// <summary>
    /// Holds the category navigation. The buttons themselves arrive as ids 21 to 37, interleaved
    /// with three group heading TextBlocks at 20, 26 and 33.
    /// </summary>
    private void Connect_18(object target) => CategoryNavigation = target.As<Grid>();

    /// <summary>
    /// Stored only. No code here adds, removes or reorders children of this panel; the buttons are
    /// wired one by one through their own ids.
    /// </summary>
    private void Connect_19(object target) => CategoryList = target.As<StackPanel>();

    /// <summary>
    /// The first of three group headings (20, 26, 33), each a plain TextBlock with no events, set
    /// between the category buttons in id order.
    /// </summary>
    private void Connect_20(object target) => CategoryGroupBasics = target.As<TextBlock>();

    /// <summary>
    /// The first of fifteen category buttons, ids 21 to 25, 27 to 32 and 34 to 37. All of them
    /// subscribe the same CategoryButton_Click, so the sender argument is the only thing that tells
    /// the handler which category was clicked.
    /// </summary>
    private void Connect_21(object target)
    {
        GeneralButton = target.As<Button>();
        // Adding a new category means repeating this pattern with a fresh id. Leaving out the
        // subscription leaves the button inert while it still looks like the others.
        GeneralButton.Click += CategoryButton_Click;
    }

    private void Connect_22(object target)
    {
        AccountButton = target.As<Button>();
        AccountButton.Click += CategoryButton_Click;
    }

    private void Connect_23(object target)
    {
        PersonalizationButton = target.As<Button>();
        PersonalizationButton.Click += CategoryButton_Click;
    }

    private void Connect_24(object target)
    {
        WidgetsButton = target.As<Button>();
        WidgetsButton.Click += CategoryButton_Click;
    }

    private void Connect_25(object target)
    {
        ConnectionButton = target.As<Button>();
        ConnectionButton.Click += CategoryButton_Click;
    }

    /// <summary>
    /// Second group heading; it splits the first five category buttons from the game-related ones
    /// that follow.
    /// </summary>
    private void Connect_26(object target) => CategoryGroupGame = target.As<TextBlock>();

    private void Connect_27(object target)
    {
        GameDirectoryButton = target.As<Button>();
        GameDirectoryButton.Click += CategoryButton_Click;
    }

    private void Connect_28(object target)
    {
        LaunchParamsButton = target.As<Button>();
        LaunchParamsButton.Click += CategoryButton_Click;
    }

    private void Connect_29(object target)
    {
        SavesButton = target.As<Button>();
        SavesButton.Click += CategoryButton_Click;
    }

    private void Connect_30(object target)
    {
        RepositoryButton = target.As<Button>();
        RepositoryButton.Click += CategoryButton_Click;
    }

    private void Connect_31(object target)
    {
        PrecompileButton = target.As<Button>();
        PrecompileButton.Click += CategoryButton_Click;
    }

    private void Connect_32(object target)
    {
        ModsButton = target.As<Button>();
        ModsButton.Click += CategoryButton_Click;
    }

    /// <summary>
    /// Third and last group heading, placed before the final four category buttons, Updates,
    /// Workshop, Plugins and About.
    /// </summary>
    private void Connect_33(object target) => CategoryGroupDeploy = target.As<TextBlock>();

    private void Connect_34(object target)
    {
        UpdatesButton = target.As<Button>();
        UpdatesButton.Click += CategoryButton_Click;
    }

    private void Connect_35(object target)
    {
        WorkshopButton = target.As<Button>();
        WorkshopButton.Click += CategoryButton_Click;
    }

    private void Connect_36(object target)
    {
        PluginsButton = target.As<Button>();
        PluginsButton.Click += CategoryButton_Click;
    }

    private void Connect_37(object target)
    {
        // The last category button. Its four visual parts come right after it as ids 38 to 41,
        // before those of the other categories.
        AboutButton = target.As<Button>();
        AboutButton.Click += CategoryButton_Click;
    }

    /// <summary>
    /// Ids 38 to 97 store four parts for each of the fifteen categories, in the same order every
    /// time: marker Border, icon FontIcon, label TextBlock, chevron FontIcon. 15 × 4 = 60, which
    /// accounts exactly for ids 38 through 97.
    /// </summary>
    private void Connect_38(object target) => AboutMarker = target.As<Border>();

    /// <summary>
    /// Each category's parts run in reverse of the button order: About at 38 to 41, Plugins at 42
    /// to 45, and so on back to General at 94 to 97.
    /// </summary>
    private void Connect_39(object target) => AboutIcon = target.As<FontIcon>();

    private void Connect_40(object target) => AboutText = target.As<TextBlock>();

    /// <summary>
    /// None of the sixty part fields subscribes an event. Clicks are handled only on the category
    /// buttons themselves, ids 21 to 37.
    /// </summary>
    private void Connect_41(object target) => AboutChevron = target.As<FontIcon>();

    private void Connect_42(object target) => PluginsMarker = target.As<Border>();

    private void Connect_43(object target) => PluginsIcon = target.As<FontIcon>();

    private void Connect_44(object target) => PluginsText = target.As<TextBlock>();

    private void Connect_45(object target) => PluginsChevron = target.As<FontIcon>();

    private void Connect_46(object target) => WorkshopMarker = target.As<Border>();

    private void Connect_47(object target) => WorkshopIcon = target.As<FontIcon>();

    private void Connect_48(object target) => WorkshopText = target.As<TextBlock>();

    private void Connect_49(object target) => WorkshopChevron = target.As<FontIcon>();

    private void Connect_50(object target) => UpdatesMarker = target.As<Border>();

    private void Connect_51(object target) => UpdatesIcon = target.As<FontIcon>();

    private void Connect_52(object target) => UpdatesText = target.As<TextBlock>();

    private void Connect_53(object target) => UpdatesChevron = target.As<FontIcon>();

    private void Connect_54(object target) => ModsMarker = target.As<Border>();

    private void Connect_55(object target) => ModsIcon = target.As<FontIcon>();

    private void Connect_56(object target) => ModsText = target.As<TextBlock>();

    /// <summary>
    /// Mods parts end at 57 and Precompile parts start at 58, continuing the four-per-category
    /// stride: the ids for category k from the end are 38 + 4k through 41 + 4k, so Mods, fifth from
    /// the end (k = 4), gets 54 to 57.
    /// </summary>
    private void Connect_57(object target) => ModsChevron = target.As<FontIcon>();

    private void Connect_58(object target) => PrecompileMarker = target.As<Border>();

    private void Connect_59(object target) => PrecompileIcon = target.As<FontIcon>();

    private void Connect_60(object target) => PrecompileText = target.As<TextBlock>();

    private void Connect_61(object target) => PrecompileChevron = target.As<FontIcon>();

    private void Connect_62(object target) => RepositoryMarker = target.As<Border>();

    private void Connect_63(object target) => RepositoryIcon = target.As<FontIcon>();

    private void Connect_64(object target) => RepositoryText = target.As<TextBlock>();

    private void Connect_65(object target) => RepositoryChevron = target.As<FontIcon>();

    private void Connect_66(object target) => SavesMarker = target.As<Border>();

    private void Connect_67(object target) => SavesIcon = target.As<FontIcon>();

    private void Connect_68(object target) => SavesText = target.As<TextBlock>();

    private void Connect_69(object target) => SavesChevron = target.As<FontIcon>();

    private void Connect_70(object target) => LaunchParamsMarker = target.As<Border>();

    private void Connect_71(object target) => LaunchParamsIcon = target.As<FontIcon>();

    private void Connect_72(object target) => LaunchParamsText = target.As<TextBlock>();

    private void Connect_73(object target) => LaunchParamsChevron = target.As<FontIcon>();

    private void Connect_74(object target) => GameDirectoryMarker = target.As<Border>();

    private void Connect_75(object target) => GameDirectoryIcon = target.As<FontIcon>();

    private void Connect_76(object target) => GameDirectoryText = target.As<TextBlock>();

    private void Connect_77(object target) => GameDirectoryChevron = target.As<FontIcon>();

    private void Connect_78(object target) => ConnectionMarker = target.As<Border>();

    private void Connect_79(object target) => ConnectionIcon = target.As<FontIcon>();

    private void Connect_80(object target) => ConnectionText = target.As<TextBlock>();

    private void Connect_81(object target) => ConnectionChevron = target.As<FontIcon>();

    private void Connect_82(object target) => WidgetsMarker = target.As<Border>();

    private void Connect_83(object target) => WidgetsIcon = target.As<FontIcon>();

    private void Connect_84(object target) => WidgetsText = target.As<TextBlock>();

    private void Connect_85(object target) => WidgetsChevron = target.As<FontIcon>();

    private void Connect_86(object target) => PersonalizationMarker = target.As<Border>();

    private void Connect_87(object target) => PersonalizationIcon = target.As<FontIcon>();

    private void Connect_88(object target) => PersonalizationText = target.As<TextBlock>();

    private void Connect_89(object target) => PersonalizationChevron = target.As<FontIcon>();

    private void Connect_90(object target) => AccountMarker = target.As<Border>();

    private void Connect_91(object target) => AccountIcon = target.As<FontIcon>();

    private void Connect_92(object target) => AccountText = target.As<TextBlock>();

    private void Connect_93(object target) => AccountChevron = target.As<FontIcon>();

    private void Connect_94(object target) => GeneralMarker = target.As<Border>();

    private void Connect_95(object target) => GeneralIcon = target.As<FontIcon>();

    private void Connect_96(object target) => GeneralText = target.As<TextBlock>();

    /// <summary>
    /// Last of the sixty part ids. General, the first button, has its parts at 94 to 97, the end of
    /// the reversed run.
    /// </summary>
    private void Connect_97(object target) => GeneralChevron = target.As<FontIcon>();

    /// <summary>
    /// The only button outside the category list and the feature pages that has a handler in the
    /// header area. It raises BackButton_Click, not the shared category handler.
    /// </summary>
    private void Connect_98(object target)
    {
        BackButton = target.As<Button>();
        // BackButton_Click is used by this button alone in this wiring.
        BackButton.Click += BackButton_Click;
    }

    private void Connect_99(object target) => PaneHeading = target.As<TextBlock>();

    private void Connect_100(object target) => HeadingAccent = target.As<Border>();

    /// <summary>
    /// The first of three AcrylicBrush targets, with DetailPaneAcrylic at 104 and BackdropAcrylic
    /// at 316. Each is stored only, so brush properties can be changed through the field later
    /// without searching the resource tree.
    /// </summary>
    private void Connect_101(object target) => PaneAcrylic = target.As<AcrylicBrush>();

    /// <summary>
    /// A geometry, not an element, so As&lt;RectangleGeometry&gt; works on a non-visual object.
    /// Connect only keeps the reference and sets none of its bounds.
    /// </summary>
    private void Connect_102(object target) => DetailPaneClip = target.As<RectangleGeometry>();

    /// <summary>
    /// The border and its brush come as separate ids, 103 and 104. Code that needs both must not
    /// assume one is set just because the other is.
    /// </summary>
    private void Connect_103(object target) => DetailPane = target.As<Border>();

    private void Connect_104(object target) => DetailPaneAcrylic = target.As<AcrylicBrush>();

    /// <summary>
    /// Stored only. With DrawerTranslation and PaneTranslation it makes three transforms for the
    /// outer layout, separate from the five per-section ones connected later.
    /// </summary>
    private void Connect_105(object target) => PageTranslation = target.As<TranslateTransform>();

    /// <summary>
    /// Holds the section hosts connected next as ids 107 to 122. Connect does not add them to it;
    /// it only stores each reference.
    /// </summary>
    private void Connect_106(object target) => ContentArea = target.As<Grid>();

    private void Connect_107(object target) => GeneralSettingsScrollViewer = target.As<ScrollViewer>();

    /// <summary>
    /// Shown for categories with no dedicated page. Its message, icon and transform are connected
    /// much later, as ids 270 to 272.
    /// </summary>
    private void Connect_108(object target) => EmptyContent = target.As<Grid>();

    /// <summary>
    /// Ids 109 to 114 and 117 to 119 store nested pane controls of types declared elsewhere in this
    /// project. None subscribes an event here, so anything passed between these panes and this one
    /// is not wired in Connect.
    /// </summary>
    private void Connect_109(object target) => RepositorySettingsControl = target.As<LauncherRepositoryPane>();

    private void Connect_110(object target) => RepositoryManageControl = target.As<RepositoryManagePane>();

    private void Connect_111(object target) => ConnectionSettingsControl = target.As<ConnectionPane>();

    private void Connect_112(object target) => GameDirectoryControl = target.As<GameDirectoryPane>();

    private void Connect_113(object target) => LaunchParamsControl = target.As<LaunchParamsPane>();

    private void Connect_114(object target) => PrecompileControl = target.As<PrecompilePane>();

    /// <summary>
    /// Scroll viewers for Account, Updates, About, Personalization and Widgets (115, 116, 120, 121,
    /// 122), plus General at 107, are stored without scroll handlers.
    /// </summary>
    private void Connect_115(object target) => AccountScrollViewer = target.As<ScrollViewer>();

    private void Connect_116(object target) => UpdatesPageScrollViewer = target.As<ScrollViewer>();

    /// <summary>
    /// The Mods, Workshop and Plugins panes follow the Account and Updates scroll viewers in id
    /// order. Ids are not grouped by category, so every range has to be checked when adding an
    /// element.
    /// </summary>
    private void Connect_117(object target) => ModsControl = target.As<ModsPane>();

    private void Connect_118(object target) => WorkshopControl = target.As<WorkshopPane>();

    private void Connect_119(object target) => PluginsControl = target.As<PluginsPane>();

    /// <summary>
    /// About's scroll viewer is connected here, but its content panel and transform come much
    /// later, as ids 190 and 191.
    /// </summary>
    private void Connect_120(object target) => AboutScrollViewer = target.As<ScrollViewer>();

    private void Connect_121(object target) => PersonalizationScrollViewer = target.As<ScrollViewer>();

    private void Connect_122(object target) => WidgetsScrollViewer = target.As<ScrollViewer>();

    /// <summary>
    /// The widget settings panel and its transform, id 124, follow straight after their scroll
    /// viewer. Personalization (144, 145), About (190, 191) and Account (216, 217) use the same
    /// pattern.
    /// </summary>
    private void Connect_123(object target) => WidgetsSettingsContent = target.As<StackPanel>();

    /// <summary>
    /// Stored only; each section has its own transform field, so moving one section does not move
    /// another.
    /// </summary>
    private void Connect_124(object target) => WidgetsTranslation = target.As<TranslateTransform>();

    private void Connect_125(object target) => WidgetsLayoutCard = target.As<Border>();

    private void Connect_126(object target) => BuiltInWidgetsCard = target.As<Border>();

    private void Connect_127(object target) => PluginWidgetsCard = target.As<Border>();

    private void Connect_128(object target) => PluginWidgetsHeading = target.As<TextBlock>();

    /// <summary>
    /// Plugin widgets are listed in this panel. The empty-state text is connected as its own id,
    /// 130, and nothing here switches between the two.
    /// </summary>
    private void Connect_129(object target) => PluginWidgetsList = target.As<StackPanel>();

    /// <summary>
    /// Stored only. Its visibility is not tied to PluginWidgetsList by any code in this wiring.
    /// </summary>
    private void Connect_130(object target) => PluginWidgetsEmptyText = target.As<TextBlock>();

    private void Connect_131(object target) => BuiltInWidgetsHeading = target.As<TextBlock>();

    private void Connect_132(object target) => WidgetGpuOverrideLabel = target.As<TextBlock>();

    /// <summary>
    /// The only text box in the pane, and the only control wired to two different events.
    /// </summary>
    private void Connect_133(object target)
    {
        WidgetGpuOverrideBox = target.As<TextBox>();
        WidgetGpuOverrideBox.LostFocus += WidgetGpuOverrideBox_LostFocus;
        // LostFocus and KeyDown are separate routes into the same value: leaving the box raises
        // one handler and a key press inside it raises the other. Since key presses tunnel through
        // the pane first, Pane_PreviewKeyDown sees every key before this KeyDown handler does.
        WidgetGpuOverrideBox.KeyDown += WidgetGpuOverrideBox_KeyDown;
    }

    /// <summary>
    /// The first of the widget toggles. Each ToggleSwitch in the pane gets its own Toggled handler;
    /// unlike the category buttons, none of them shares one.
    /// </summary>
    private void Connect_134(object target)
    {
        WidgetFpsToggle = target.As<ToggleSwitch>();
        WidgetFpsToggle.Toggled += WidgetFpsToggle_Toggled;
    }

    private void Connect_135(object target) => WidgetFpsLabel = target.As<TextBlock>();

    private void Connect_136(object target) => WidgetFpsDescription = target.As<TextBlock>();

    private void Connect_137(object target)
    {
        WidgetPlayabilityToggle = target.As<ToggleSwitch>();
        WidgetPlayabilityToggle.Toggled += WidgetPlayabilityToggle_Toggled;
    }

    private void Connect_138(object target) => WidgetPlayabilityLabel = target.As<TextBlock>();

    private void Connect_139(object target) => WidgetPlayabilityDescription = target.As<TextBlock>();

    /// <summary>
    /// The only button in the widget section. It uses a dedicated handler, apart from the layout
    /// lock toggle at id 141.
    /// </summary>
    private void Connect_140(object target)
    {
        WidgetsResetLayoutButton = target.As<Button>();
        WidgetsResetLayoutButton.Click += WidgetsResetLayoutButton_Click;
    }

    /// <summary>
    /// The layout lock toggle and the reset button above are wired to different handlers, so
    /// locking the layout does not go through the reset handler.
    /// </summary>
    private void Connect_141(object target)
    {
        WidgetsLockLayoutToggle = target.As<ToggleSwitch>();
        WidgetsLockLayoutToggle.Toggled += WidgetsLockLayoutToggle_Toggled;
    }

    private void Connect_142(object target) => WidgetsLockLayoutLabel = target.As<TextBlock>();

    private void Connect_143(object target) => WidgetsLockLayoutDescription = target.As<TextBlock>();

    /// <summary>
    /// Personalization's content panel and transform (145) sit right before its seven cards, ids
    /// 147 to 153.
    /// </summary>
    private void Connect_144(object target) => PersonalizationContent = target.As<StackPanel>();

    private void Connect_145(object target) => PersonalizationTranslation = target.As<TranslateTransform>();

    private void Connect_146(object target) => PersonalizationDescription = target.As<TextBlock>();

    private void Connect_147(object target) => ThemeColorCard = target.As<Border>();

    private void Connect_148(object target) => ThemeCard = target.As<Border>();

    private void Connect_149(object target) => WindowStyleCard = target.As<Border>();

    private void Connect_150(object target) => MotionEffectsCard = target.As<Border>();

    private void Connect_151(object target) => MaterialCard = target.As<Border>();

    private void Connect_152(object target) => ThemeSoundCard = target.As<Border>();

    private void Connect_153(object target) => ThemePacksCard = target.As<Border>();

    private void Connect_154(object target) => AppearanceSaveStatus = target.As<TextBlock>();

    /// <summary>
    /// The theme pack controls follow their card and content panel: four buttons (156, 158, 159,
    /// 160, 161, one of them opening the workshop), a status text, a scale slider and a colour
    /// swatch.
    /// </summary>
    private void Connect_155(object target) => ThemePacksContent = target.As<StackPanel>();

    /// <summary>
    /// Each theme pack button has its own Click handler; none of these five uses the shared
    /// category handler.
    /// </summary>
    private void Connect_156(object target)
    {
        ThemePackOpenWorkshopButton = target.As<Button>();
        ThemePackOpenWorkshopButton.Click += ThemePackOpenWorkshopButton_Click;
    }

    private void Connect_157(object target) => ThemePackStatus = target.As<TextBlock>();

    private void Connect_158(object target)
    {
        ThemePackInstallButton = target.As<Button>();
        ThemePackInstallButton.Click += ThemePackInstallButton_Click;
    }

    private void Connect_159(object target)
    {
        ThemePackRemoveButton = target.As<Button>();
        ThemePackRemoveButton.Click += ThemePackRemoveButton_Click;
    }

    private void Connect_160(object target)
    {
        ThemePackPreviewIntroButton = target.As<Button>();
        ThemePackPreviewIntroButton.Click += ThemePackPreviewIntroButton_Click;
    }

    private void Connect_161(object target)
    {
        ThemePackPreviewLoadingButton = target.As<Button>();
        ThemePackPreviewLoadingButton.Click += ThemePackPreviewLoadingButton_Click;
    }

    /// <summary>
    /// ValueChanged on a Slider is raised on every change of Value, including each step of a drag,
    /// so the handler can run many times during one drag.
    /// </summary>
    private void Connect_162(object target)
    {
        ThemeStatusBarScaleSlider = target.As<Slider>();
        ThemeStatusBarScaleSlider.ValueChanged += ThemeStatusBarScaleSlider_ValueChanged;
    }

    private void Connect_163(object target) => ThemeStatusBarScaleLabel = target.As<TextBlock>();

    private void Connect_164(object target) => ThemeStatusBarScaleValue = target.As<TextBlock>();

    /// <summary>
    /// Swatch shapes are stored only; nothing here sets their fill.
    /// </summary>
    private void Connect_165(object target) => ThemePackColorSwatch = target.As<Ellipse>();

    private void Connect_166(object target) => ThemePackColorValue = target.As<TextBlock>();

    /// <summary>
    /// Stored only. The three theme toggles after it (168 to 170) each get their own Toggled
    /// handler.
    /// </summary>
    private void Connect_167(object target) => ThemeGroupsLabel = target.As<TextBlock>();

    /// <summary>
    /// Each of the three theme toggles routes to a separate handler, so the intro, colour override
    /// and loading choices are handled apart.
    /// </summary>
    private void Connect_168(object target)
    {
        ThemeIntroToggle = target.As<ToggleSwitch>();
        ThemeIntroToggle.Toggled += ThemeIntroToggle_Toggled;
    }

    private void Connect_169(object target)
    {
        ThemeColorOverrideToggle = target.As<ToggleSwitch>();
        ThemeColorOverrideToggle.Toggled += ThemeColorOverrideToggle_Toggled;
    }

    private void Connect_170(object target)
    {
        ThemeLoadingToggle = target.As<ToggleSwitch>();
        ThemeLoadingToggle.Toggled += ThemeLoadingToggle_Toggled;
    }

    private void Connect_171(object target) => ThemePackLabel = target.As<TextBlock>();

    /// <summary>
    /// ComboBox SelectionChanged is also raised when the selection is set from code, not only by
    /// the user, so this handler and the other selection handlers run whenever saved values are
    /// loaded into the boxes.
    /// </summary>
    private void Connect_172(object target)
    {
        ActiveThemePackComboBox = target.As<ComboBox>();
        ActiveThemePackComboBox.SelectionChanged += ActiveThemePackComboBox_SelectionChanged;
    }

    private void Connect_173(object target) => ThemePacksHeading = target.As<TextBlock>();

    private void Connect_174(object target) => ThemePacksDescription = target.As<TextBlock>();

    private void Connect_175(object target)
    {
        ThemeKeySoundComboBox = target.As<ComboBox>();
        ThemeKeySoundComboBox.SelectionChanged += ThemeKeySoundComboBox_SelectionChanged;
    }

    private void Connect_176(object target) => ThemeKeySoundLabel = target.As<TextBlock>();

    private void Connect_177(object target) => ThemeSoundDescription = target.As<TextBlock>();

    private void Connect_178(object target) => MaterialLabel = target.As<TextBlock>();

    private void Connect_179(object target)
    {
        MaterialComboBox = target.As<ComboBox>();
        MaterialComboBox.SelectionChanged += MaterialComboBox_SelectionChanged;
    }

    /// <summary>
    /// Motion effects, window style and theme each get a dedicated selection handler.
    /// </summary>
    private void Connect_180(object target)
    {
        MotionEffectsComboBox = target.As<ComboBox>();
        MotionEffectsComboBox.SelectionChanged += MotionEffectsComboBox_SelectionChanged;
    }

    private void Connect_181(object target) => MotionEffectsLabel = target.As<TextBlock>();

    private void Connect_182(object target) => MotionEffectsDescription = target.As<TextBlock>();

    private void Connect_183(object target) => WindowStyleLabel = target.As<TextBlock>();

    private void Connect_184(object target)
    {
        WindowStyleComboBox = target.As<ComboBox>();
        WindowStyleComboBox.SelectionChanged += WindowStyleComboBox_SelectionChanged;
    }

    private void Connect_185(object target) => ThemeLabel = target.As<TextBlock>();

    private void Connect_186(object target)
    {
        ThemeComboBox = target.As<ComboBox>();
        ThemeComboBox.SelectionChanged += ThemeComboBox_SelectionChanged;
    }

    private void Connect_187(object target) => ThemeColorLabel = target.As<TextBlock>();

    private void Connect_188(object target) => ThemeColorSwatch = target.As<Ellipse>();

    /// <summary>
    /// ThemeColorComboBox_SelectionChanged is shared: it is attached here and again to
    /// AccountLauncherAccentComboBox under id 251. Only the sender distinguishes the two boxes.
    /// </summary>
    private void Connect_189(object target)
    {
        ThemeColorComboBox = target.As<ComboBox>();
        ThemeColorComboBox.SelectionChanged += ThemeColorComboBox_SelectionChanged;
    }

    /// <summary>
    /// About's content panel and transform are connected here, far from About's scroll viewer at id
    /// 120.
    /// </summary>
    private void Connect_190(object target) => AboutContent = target.As<StackPanel>();

    private void Connect_191(object target) => AboutTranslation = target.As<TranslateTransform>();

    private void Connect_192(object target) => AboutVersionCard = target.As<Border>();

    private void Connect_193(object target) => AboutPeopleHost = target.As<StackPanel>();

    private void Connect_194(object target) => AboutVersionLabel = target.As<TextBlock>();

    private void Connect_195(object target) => AboutVersionBadge = target.As<Border>();

    private void Connect_196(object target) => AboutVersionValue = target.As<TextBlock>();

    /// <summary>
    /// The Updates section content begins here; the scroll viewer holding it was connected much
    /// earlier, as id 116.
    /// </summary>
    private void Connect_197(object target) => UpdatesPageContent = target.As<StackPanel>();

    /// <summary>
    /// The update pane is stored only; the port update controls that follow have their own handlers
    /// in this pane, not in UpdatePane.
    /// </summary>
    private void Connect_198(object target) => UpdateControl = target.As<UpdatePane>();

    private void Connect_199(object target) => PortUpdateOptionsCard = target.As<Border>();

    private void Connect_200(object target) => PortUpdateListCard = target.As<Border>();

    private void Connect_201(object target) => PortUpdatesPanel = target.As<StackPanel>();

    private void Connect_202(object target) => PortUpdateEmptyText = target.As<TextBlock>();

    /// <summary>
    /// The progress bar (203) and progress ring (206) are stored only. Neither has handlers, so any
    /// progress shown on them comes from code that writes to these fields.
    /// </summary>
    private void Connect_203(object target) => PortUpdateProgressBar = target.As<ProgressBar>();

    private void Connect_204(object target)
    {
        PortCheckNowButton = target.As<Button>();
        PortCheckNowButton.Click += PortCheckNowButton_Click;
    }

    private void Connect_205(object target)
    {
        PortUpdateAllButton = target.As<Button>();
        PortUpdateAllButton.Click += PortUpdateAllButton_Click;
    }

    /// <summary>
    /// Stored only; the two buttons before it (204, 205) are the only port update controls with
    /// Click handlers.
    /// </summary>
    private void Connect_206(object target) => PortUpdateRing = target.As<ProgressRing>();

    private void Connect_207(object target) => PortUpdateListLabel = target.As<TextBlock>();

    private void Connect_208(object target) => PortUpdateSummaryText = target.As<TextBlock>();

    private void Connect_209(object target) => PortUpdateOptionsLabel = target.As<TextBlock>();

    private void Connect_210(object target) => PortIntervalLabel = target.As<TextBlock>();

    private void Connect_211(object target)
    {
        // The interval box uses its own selection handler; its two toggles, ids 213 and 215, use
        // two more.
        PortIntervalComboBox = target.As<ComboBox>();
        PortIntervalComboBox.SelectionChanged += PortIntervalComboBox_SelectionChanged;
    }

    private void Connect_212(object target) => PortAutoApplyLabel = target.As<TextBlock>();

    private void Connect_213(object target)
    {
        PortAutoApplyToggle = target.As<ToggleSwitch>();
        PortAutoApplyToggle.Toggled += PortAutoApplyToggle_Toggled;
    }

    private void Connect_214(object target) => PortAutoCheckLabel = target.As<TextBlock>();

    private void Connect_215(object target)
    {
        PortAutoCheckToggle = target.As<ToggleSwitch>();
        PortAutoCheckToggle.Toggled += PortAutoCheckToggle_Toggled;
    }

    /// <summary>
    /// Account content starts here with its panel and transform (217). The profile, detail cards
    /// and actions that follow are stored without events until the telemetry toggle at 224.
    /// </summary>
    private void Connect_216(object target) => AccountContent = target.As<Grid>();

    private void Connect_217(object target) => AccountTranslation = target.As<TranslateTransform>();

    private void Connect_218(object target) => AccountProfile = target.As<Grid>();

    private void Connect_219(object target) => AccountDetails = target.As<Border>();

    private void Connect_220(object target) => AccountLauncherAccentCard = target.As<Border>();

    private void Connect_221(object target) => AccountPreferencesCard = target.As<Border>();

    private void Connect_222(object target) => AccountActions = target.As<StackPanel>();

    private void Connect_223(object target) => StarScoutTelemetryCard = target.As<Border>();

    /// <summary>
    /// The only handler in the account cards before the action buttons. The label, subtitle and
    /// count text (225 to 227) are stored only.
    /// </summary>
    private void Connect_224(object target)
    {
        StarScoutTelemetryToggle = target.As<ToggleSwitch>();
        StarScoutTelemetryToggle.Toggled += StarScoutTelemetryToggle_Toggled;
    }

    private void Connect_225(object target) => StarScoutTelemetryTitle = target.As<TextBlock>();

    private void Connect_226(object target) => StarScoutTelemetrySubtitle = target.As<TextBlock>();

    /// <summary>
    /// Stored only; no code here updates the count.
    /// </summary>
    private void Connect_227(object target) => StarScoutCountText = target.As<TextBlock>();

    private void Connect_228(object target)
    {
        OpenAuthorizationButton = target.As<Button>();
        OpenAuthorizationButton.Click += OpenAuthorizationButton_Click;
    }

    /// <summary>
    /// A dedicated handler, separate from OpenAuthorizationButton above. Its icon and label are
    /// stored as ids 230 and 231.
    /// </summary>
    private void Connect_229(object target)
    {
        AccountActionButton = target.As<Button>();
        AccountActionButton.Click += AccountActionButton_Click;
    }

    private void Connect_230(object target) => AccountActionIcon = target.As<FontIcon>();

    private void Connect_231(object target) => AccountActionText = target.As<TextBlock>();

    private void Connect_232(object target) => OpenAuthorizationText = target.As<TextBlock>();

    private void Connect_233(object target) => AccountPreferencesHeading = target.As<TextBlock>();

    private void Connect_234(object target) => AccountBundlesSection = target.As<StackPanel>();

    private void Connect_235(object target) => AccountTitleHint = target.As<TextBlock>();

    /// <summary>
    /// The title list raises its own SelectionChanged handler. The title mode combo box at id 242
    /// uses a different one, so list picks and mode changes reach separate methods.
    /// </summary>
    private void Connect_236(object target)
    {
        AccountTitleListView = target.As<ListView>();
        AccountTitleListView.SelectionChanged += AccountTitleListView_SelectionChanged;
    }

    private void Connect_237(object target)
    {
        AccountPreferencesSaveButton = target.As<Button>();
        AccountPreferencesSaveButton.Click += AccountPreferencesSaveButton_Click;
    }

    private void Connect_238(object target) => AccountPreferencesStatus = target.As<TextBlock>();

    private void Connect_239(object target) => AccountColorLabel = target.As<TextBlock>();

    /// <summary>
    /// The colour box uses AccountPreference_SelectionChanged, unlike the two theme colour boxes,
    /// which share a handler.
    /// </summary>
    private void Connect_240(object target)
    {
        AccountColorComboBox = target.As<ComboBox>();
        AccountColorComboBox.SelectionChanged += AccountPreference_SelectionChanged;
    }

    private void Connect_241(object target) => AccountTitleLabel = target.As<TextBlock>();

    /// <summary>
    /// AccountTitleMode_SelectionChanged is used by this box alone in this wiring.
    /// </summary>
    private void Connect_242(object target)
    {
        AccountTitleModeComboBox = target.As<ComboBox>();
        AccountTitleModeComboBox.SelectionChanged += AccountTitleMode_SelectionChanged;
    }

    private void Connect_243(object target) => AccountBundlesLabel = target.As<TextBlock>();

    private void Connect_244(object target) => AccountBundlesEmptyText = target.As<TextBlock>();

    /// <summary>
    /// Stored only; nothing here fills it. The empty-state text for it is id 244, and nothing here
    /// ties the two together.
    /// </summary>
    private void Connect_245(object target) => AccountBundleItems = target.As<ItemsControl>();

    /// <summary>
    /// Ids jump from 245 to 249. The skipped ids have no case, so the accent save status follows
    /// straight on from the bundle items.
    /// </summary>
    private void Connect_249(object target) => AccountLauncherAccentSaveStatus = target.As<TextBlock>();

    private void Connect_250(object target) => AccountLauncherAccentLabel = target.As<TextBlock>();

    /// <summary>
    /// The account's launcher accent box shares its handler with ThemeColorComboBox (id 189) rather
    /// than using an account preference handler.
    /// </summary>
    private void Connect_251(object target)
    {
        AccountLauncherAccentComboBox = target.As<ComboBox>();
        // Because the handler is shared, a selection change in either box runs the same method.
        // Only the sender argument tells it which box changed.
        AccountLauncherAccentComboBox.SelectionChanged += ThemeColorComboBox_SelectionChanged;
    }

    private void Connect_252(object target) => AccountDanmakuStylePanel = target.As<StackPanel>();

    private void Connect_253(object target) => AccountDanmakuStyleLabel = target.As<TextBlock>();

    /// <summary>
    /// The third Ellipse swatch, stored only like those at 165 and 188.
    /// </summary>
    private void Connect_254(object target) => AccountDanmakuStyleSwatch = target.As<Ellipse>();

    private void Connect_255(object target) => AccountDanmakuStyleValue = target.As<TextBlock>();

    private void Connect_256(object target) => AccountDanmakuStyleLimited = target.As<TextBlock>();

    private void Connect_257(object target) => RankLabel = target.As<TextBlock>();

    private void Connect_258(object target) => RankValue = target.As<TextBlock>();

    /// <summary>
    /// The second ItemsControl after AccountBundleItems (245). Both are stored only, with no item
    /// handlers attached here.
    /// </summary>
    private void Connect_259(object target) => AccountRankBadges = target.As<ItemsControl>();

    private void Connect_260(object target) => UidLabel = target.As<TextBlock>();

    private void Connect_261(object target) => UidValue = target.As<TextBlock>();

    private void Connect_262(object target) => UsernameLabel = target.As<TextBlock>();

    private void Connect_263(object target) => UsernameValue = target.As<TextBlock>();

    /// <summary>
    /// Stored only. The avatar's image and initials are not set in Connect.
    /// </summary>
    private void Connect_264(object target) => AccountAvatar = target.As<PersonPicture>();

    private void Connect_265(object target) => AccountNicknameText = target.As<TextBlock>();

    private void Connect_266(object target) => AccountWaitingText = target.As<TextBlock>();

    private void Connect_267(object target) => AccountStatusText = target.As<TextBlock>();

    private void Connect_268(object target) => AccountExpiresText = target.As<TextBlock>();

    private void Connect_269(object target) => AuthorizationPageHint = target.As<TextBlock>();

    /// <summary>
    /// The empty state's transform and its message and icon (271, 272) are connected long after the
    /// EmptyContent grid itself (108).
    /// </summary>
    private void Connect_270(object target) => EmptyTranslation = target.As<TranslateTransform>();

    private void Connect_271(object target) => EmptySectionMessage = target.As<TextBlock>();

    private void Connect_272(object target) => EmptySectionIcon = target.As<FontIcon>();

    /// <summary>
    /// General settings content starts here, while its scroll viewer came much earlier as id 107.
    /// Six cards follow (274 to 279).
    /// </summary>
    private void Connect_273(object target) => GeneralSettingsContent = target.As<StackPanel>();

    private void Connect_274(object target) => LanguageCard = target.As<Border>();

    private void Connect_275(object target) => SettingsRailCard = target.As<Border>();

    private void Connect_276(object target) => TrayBehaviorCard = target.As<Border>();

    private void Connect_277(object target) => WindowRatioCard = target.As<Border>();

    private void Connect_278(object target) => RememberWindowBoundsCard = target.As<Border>();

    private void Connect_279(object target) => ScaleCard = target.As<Border>();

    private void Connect_280(object target) => ScaleLabel = target.As<TextBlock>();

    /// <summary>
    /// Two controls set the UI scale: this mode box and the number box at 283. Each has its own
    /// handler, so a change in one does not pass through the other's handler.
    /// </summary>
    private void Connect_281(object target)
    {
        UiScaleModeComboBox = target.As<ComboBox>();
        UiScaleModeComboBox.SelectionChanged += UiScaleModeComboBox_SelectionChanged;
    }

    private void Connect_282(object target) => ScaleValuePanel = target.As<Grid>();

    /// <summary>
    /// NumberBox reports an empty box as a Value of NaN, so clearing it raises ValueChanged with
    /// NaN as the new value.
    /// </summary>
    private void Connect_283(object target)
    {
        UiScaleNumberBox = target.As<NumberBox>();
        UiScaleNumberBox.ValueChanged += UiScaleNumberBox_ValueChanged;
    }

    /// <summary>
    /// The toggle for remembering window bounds uses its own Toggled handler, apart from the window
    /// ratio box at 288.
    /// </summary>
    private void Connect_284(object target)
    {
        RememberWindowBoundsToggle = target.As<ToggleSwitch>();
        RememberWindowBoundsToggle.Toggled += RememberWindowBoundsToggle_Toggled;
    }

    private void Connect_285(object target) => RememberWindowBoundsLabel = target.As<TextBlock>();

    private void Connect_286(object target) => RememberWindowBoundsDescription = target.As<TextBlock>();

    private void Connect_287(object target) => WindowRatioLabel = target.As<TextBlock>();

    private void Connect_288(object target)
    {
        WindowRatioComboBox = target.As<ComboBox>();
        WindowRatioComboBox.SelectionChanged += WindowRatioComboBox_SelectionChanged;
    }

    /// <summary>
    /// The free ratio option is kept as a field so code can reach that one item directly. It has no
    /// handler of its own; picking it raises the combo box's SelectionChanged.
    /// </summary>
    private void Connect_289(object target) => WindowRatioFreeItem = target.As<ComboBoxItem>();

    /// <summary>
    /// The tray close box's handler, TrayCloseSelection_Changed, breaks the ControlName_Event
    /// naming the other handlers follow, so look it up by this exact name.
    /// </summary>
    private void Connect_290(object target)
    {
        TrayCloseComboBox = target.As<ComboBox>();
        TrayCloseComboBox.SelectionChanged += TrayCloseSelection_Changed;
    }

    /// <summary>
    /// The three options (Ask, Tray, Exit) are stored as ComboBoxItem fields, so code can compare
    /// the selected item against them by reference instead of by index.
    /// </summary>
    private void Connect_291(object target) => TrayCloseOptionAsk = target.As<ComboBoxItem>();

    private void Connect_292(object target) => TrayCloseOptionTray = target.As<ComboBoxItem>();

    private void Connect_293(object target) => TrayCloseOptionExit = target.As<ComboBoxItem>();

    private void Connect_294(object target) => TrayCloseLabel = target.As<TextBlock>();

    private void Connect_295(object target) => SettingsRailPagesHeading = target.As<TextBlock>();

    /// <summary>
    /// Thirteen rail check boxes (296 to 308) cover every category except Repository and Plugins.
    /// All of them route both events to SettingsRailPage_Changed.
    /// </summary>
    private void Connect_296(object target)
    {
        RailGeneralCheckBox = target.As<CheckBox>();
        // Checked fires when IsChecked becomes true.
        RailGeneralCheckBox.Checked += SettingsRailPage_Changed;
        // Unchecked fires when IsChecked becomes false. With both events going to one handler, the
        // handler must read the box's current state to know which way it changed; the
        // indeterminate state raises Indeterminate, which is not subscribed.
        RailGeneralCheckBox.Unchecked += SettingsRailPage_Changed;
    }

    private void Connect_297(object target)
    {
        RailAccountCheckBox = target.As<CheckBox>();
        RailAccountCheckBox.Checked += SettingsRailPage_Changed;
        RailAccountCheckBox.Unchecked += SettingsRailPage_Changed;
    }

    private void Connect_298(object target)
    {
        RailPersonalizationCheckBox = target.As<CheckBox>();
        RailPersonalizationCheckBox.Checked += SettingsRailPage_Changed;
        RailPersonalizationCheckBox.Unchecked += SettingsRailPage_Changed;
    }

    private void Connect_299(object target)
    {
        RailWidgetsCheckBox = target.As<CheckBox>();
        RailWidgetsCheckBox.Checked += SettingsRailPage_Changed;
        RailWidgetsCheckBox.Unchecked += SettingsRailPage_Changed;
    }

    private void Connect_300(object target)
    {
        RailConnectionCheckBox = target.As<CheckBox>();
        RailConnectionCheckBox.Checked += SettingsRailPage_Changed;
        RailConnectionCheckBox.Unchecked += SettingsRailPage_Changed;
    }

    private void Connect_301(object target)
    {
        RailGameDirectoryCheckBox = target.As<CheckBox>();
        RailGameDirectoryCheckBox.Checked += SettingsRailPage_Changed;
        RailGameDirectoryCheckBox.Unchecked += SettingsRailPage_Changed;
    }

    private void Connect_302(object target)
    {
        RailLaunchParamsCheckBox = target.As<CheckBox>();
        RailLaunchParamsCheckBox.Checked += SettingsRailPage_Changed;
        RailLaunchParamsCheckBox.Unchecked += SettingsRailPage_Changed;
    }

    private void Connect_303(object target)
    {
        RailSavesCheckBox = target.As<CheckBox>();
        RailSavesCheckBox.Checked += SettingsRailPage_Changed;
        RailSavesCheckBox.Unchecked += SettingsRailPage_Changed;
    }

    private void Connect_304(object target)
    {
        RailPrecompileCheckBox = target.As<CheckBox>();
        RailPrecompileCheckBox.Checked += SettingsRailPage_Changed;
        RailPrecompileCheckBox.Unchecked += SettingsRailPage_Changed;
    }

    private void Connect_305(object target)
    {
        RailModsCheckBox = target.As<CheckBox>();
        RailModsCheckBox.Checked += SettingsRailPage_Changed;
        RailModsCheckBox.Unchecked += SettingsRailPage_Changed;
    }

    private void Connect_306(object target)
    {
        RailUpdatesCheckBox = target.As<CheckBox>();
        RailUpdatesCheckBox.Checked += SettingsRailPage_Changed;
        RailUpdatesCheckBox.Unchecked += SettingsRailPage_Changed;
    }

    private void Connect_307(object target)
    {
        RailWorkshopCheckBox = target.As<CheckBox>();
        RailWorkshopCheckBox.Checked += SettingsRailPage_Changed;
        RailWorkshopCheckBox.Unchecked += SettingsRailPage_Changed;
    }

    /// <summary>
    /// Last rail check box. Adding a category to the rail means a new id wired with both events to
    /// the same handler, matching this pattern.
    /// </summary>
    private void Connect_308(object target)
    {
        RailAboutCheckBox = target.As<CheckBox>();
        RailAboutCheckBox.Checked += SettingsRailPage_Changed;
        RailAboutCheckBox.Unchecked += SettingsRailPage_Changed;
    }

    /// <summary>
    /// The rail's on/off toggle uses its own handler, separate from the page check boxes above.
    /// </summary>
    private void Connect_309(object target)
    {
        SettingsRailToggle = target.As<ToggleSwitch>();
        SettingsRailToggle.Toggled += SettingsRailToggle_Toggled;
    }

    private void Connect_310(object target) => SettingsRailLabel = target.As<TextBlock>();

    private void Connect_311(object target) => SettingsRailDescription = target.As<TextBlock>();

    /// <summary>
    /// The language selector has a dedicated SelectionChanged handler.
    /// </summary>
    private void Connect_312(object target)
    {
        LanguageSelector = target.As<ComboBox>();
        LanguageSelector.SelectionChanged += LanguageSelector_SelectionChanged;
    }

    private void Connect_313(object target) => LanguageLabel = target.As<TextBlock>();

    private void Connect_314(object target) => LanguageDescription = target.As<TextBlock>();

    /// <summary>
    /// The category heading is connected near the end, far from the other header elements at 17 to
    /// 19, so it stays unassigned until late in an ascending run of ids.
    /// </summary>
    private void Connect_315(object target) => CategoryHeading = target.As<TextBlock>();

    /// <summary>
    /// The highest id, 316, and the third acrylic brush, stored only like the other two.
    /// </summary>
    private void Connect_316(object target) => BackdropAcrylic = target.As<AcrylicBrush>();
}
