/*
 * Reads a manifest resource embedded in the executing assembly and parses it as JSON, turning a
 * missing resource or a parse failure into null.
 */
using System.Reflection;
using System.Text.Json;
using System.Text.Json.Nodes;

namespace LauncherVI.Engine;

/// <summary>读启动器程序集里嵌入的资源。</summary>
internal static class LauncherResources
{
    /// <summary>嵌入的 JSON 资源；资源不存在或不是有效 JSON 时返回 null。</summary>
    internal static JsonNode? ReadJson(string manifestResourceName)
    {
        using var stream = Assembly.GetExecutingAssembly().GetManifestResourceStream(manifestResourceName);
        if (stream is null)
        {
            return null;
        }
        try
        {
            // With MaxDepth 64, deeper nesting also throws JsonException, so it takes the same
            // logged null path.
            return JsonNode.Parse(stream, documentOptions: new JsonDocumentOptions { MaxDepth = 64 });
        }
        catch (JsonException ex)
        {
            LauncherLog.Warn("resources", $"内置资源 {manifestResourceName} 不是有效 JSON：{ex.Message}");
            return null;
        }
    }
}
