/*
 * Holds the fixed catalog of supported apps, each with name lists used to match processes,
 * executables, package registry entries and install folders, plus an id lookup.
 */
using System;
using System.Collections.Generic;
using System.Linq;

namespace WorkSkin.Windows;

internal sealed record SupportedAIApplication(
    string Id,
    string DisplayName,
    string[] ProcessNames,
    string[] ExecutableNames,
    string[] RegistryNames,
    string[] InstallDirectoryNames
)
{
    /// <summary>
    /// WorkBuddy is declared before All because static initializers run in textual order, so it is
    /// already set when the list is built and is available as the lookup fallback.
    /// </summary>
    public static readonly SupportedAIApplication WorkBuddy = new(
        Id: "workbuddy",
        DisplayName: "WorkBuddy",
        ProcessNames: ["WorkBuddy"],
        ExecutableNames: ["WorkBuddy.exe"],
        RegistryNames: ["WorkBuddy"],
        InstallDirectoryNames: ["WorkBuddy"]);

    public static IReadOnlyList<SupportedAIApplication> All { get; } =
    [
        WorkBuddy,
        new("doubao", "豆包", ["Doubao"], ["Doubao.exe"], ["豆包", "Doubao"], ["Doubao", "豆包"]),
        new("dumate", "DuMate", ["DuMate"], ["DuMate.exe"], ["DuMate", "百度千帆", "千帆"], ["DuMate"]),
        new("qwenworkcn", "千问办公", ["QwenWorkCN", "QwenWork"], ["QwenWorkCN.exe", "QwenWork.exe"], ["千问办公", "QwenWorkCN", "QwenWork"], ["QwenWorkCN", "QwenWork"]),
        new("qodercn", "Qoder CN", ["QoderCN", "Qoder-CN", "Qoder"], ["Qoder CN.exe", "QoderCN.exe", "Qoder.exe"], ["Qoder IDE", "Qoder CN", "QoderCN", "Qoder"], ["Qoder IDE", "Qoder CN", "QoderCN", "Qoder"]),
        new("chatgpt", "Codex", ["ChatGPT", "Codex"], ["ChatGPT.exe", "Codex.exe"], ["ChatGPT", "Codex"], ["ChatGPT", "Codex"])
    ];

    /// <summary>
    /// The comparison is case-insensitive. An unknown or null id falls back to WorkBuddy, so this
    /// never returns null.
    /// </summary>
    public static SupportedAIApplication FromId(string id) => All.FirstOrDefault(item => item.Id.Equals(id, StringComparison.OrdinalIgnoreCase)) ?? WorkBuddy;
}
