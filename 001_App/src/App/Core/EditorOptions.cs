using System.Collections.Generic;
using Bookmarks;

namespace App.Core;

/// <summary>What the options window hands over on Apply; the main window stores and applies it.</summary>
public sealed class EditorOptions
{
    public EditorOptions(RenderOptions render, EngineSettings engine, IReadOnlyDictionary<string, string> colors, string language)
    {
        Render = render;
        Engine = engine;
        Colors = colors;
        Language = language;
    }

    public RenderOptions Render { get; }

    public EngineSettings Engine { get; }

    /// <summary>Colour role → hex text as typed; invalid or default values are dropped when stored.</summary>
    public IReadOnlyDictionary<string, string> Colors { get; }

    /// <summary>The language code, such as "en".</summary>
    public string Language { get; }
}
