// Stand-in for the KsaBridge mod: commands registered by name and run with JSON arguments.
using System.Text.Json.Nodes;

namespace KsaBridge;

public static class Bridge
{
    static readonly Dictionary<string, (Func<JsonObject, JsonObject> handler, string help)> Commands = [];

    public static void Register(string name, Func<JsonObject, JsonObject> handler, string help) =>
        Commands[name] = (handler, help);

    /// <summary>Runs a registered command; null when no command has that name.</summary>
    public static JsonObject? Run(string name, JsonObject args) =>
        Commands.TryGetValue(name, out var c) ? c.handler(args) : null;
}
