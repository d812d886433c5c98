/*
 * Holds the persisted editor preferences as a JSON-serializable set of public properties with
 * defaults. These cover language, font, syntax colors as hex strings, window placement, comparison
 * options, engraving parameters, favorites, channel-sync scenarios and recent items.
 * SettingsService reads and writes the object as a whole. Properties absent from the stored file
 * keep the defaults set here.
 */
using System.Collections.Generic;

namespace NcCodeEditor;

public sealed class EditorSettings
{
    public string? Language { get; set; } = "de";
    public string? FontFamily { get; set; } = "Consolas";
    public double FontSize { get; set; } = 14;
    public bool WordWrap { get; set; }
    public bool ShowLineNumbers { get; set; } = true;
    public string? GCodeColor { get; set; } = "#1F5FBF";
    public string? MCodeColor { get; set; } = "#B3261E";
    public string? BlockNumberColor { get; set; } = "#7A7F87";
    public string? AxisColor { get; set; } = "#7B3FA8";
    public string? NumberColor { get; set; } = "#1D2731";
    /// <summary>
    /// SettingsService.Load rewrites one older stored comment color to this default and leaves
    /// every other value alone.
    /// </summary>
    public string? CommentColor { get; set; } = "#4F8A5B";
    public double? WindowLeft { get; set; }
    public double? WindowTop { get; set; }
    public double? WindowWidth { get; set; }

    /// <summary>
    /// Window bounds in whole pixels, kept alongside the double-valued WindowLeft, WindowTop,
    /// WindowWidth and WindowHeight. Each is nullable, so an unset value can be told apart from
    /// zero.
    /// </summary>
    public int? WindowNormalLeftPixels { get; set; }
    public int? WindowNormalTopPixels { get; set; }
    public int? WindowNormalRightPixels { get; set; }
    public int? WindowNormalBottomPixels { get; set; }

    public double? WindowHeight { get; set; }
    public bool WindowMaximized { get; set; }
    public bool IgnoreWhitespaceDifferences { get; set; }
    public bool IgnoreCommentDifferences { get; set; }
    public bool IgnorePositiveSignDifferences { get; set; }
    public string? EngravingDialect { get; set; }
    public double EngravingStartZ { get; set; } = 5000;
    public double EngravingCenterX { get; set; } = 2500;
    public double EngravingCenterY { get; set; } = -500;
    public double EngravingDepthZ { get; set; } = 20;
    public double EngravingFontHeight { get; set; } = 40;
    public double EngravingPlungeFeed { get; set; } = 360;
    public double EngravingFeed { get; set; } = 1550;
    public string? EngravingText { get; set; }
    public List<string> FavoriteEditorFunctions { get; set; } = new();
    public Dictionary<string, string> FavoriteEditorShortcuts { get; set; } = new();
    /// <summary>
    /// An empty list is filled with the example scenarios when settings are loaded or imported.
    /// </summary>
    public List<ChannelSyncScenario> ChannelSyncScenarios { get; set; } = new();
    public List<RecentItem> RecentItems { get; set; } = new();
}
