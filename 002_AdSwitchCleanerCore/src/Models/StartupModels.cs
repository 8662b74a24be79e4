namespace AdSwitchCleaner.Core.Models;

public enum StartupClassification
{
    ProtectedSystemComponent, // 受保护的系统核心组件 / 驱动强绑服务
    HighAttentionPromoOrAutoLaunch, // 高频推广软件 / 自启程序
    GeneralThirdParty // 常规第三方软件
}

/// <summary>
/// One auto-start entry from a Run key or a startup folder. The classification fields are filled
/// together from one classifier result.
/// </summary>
public sealed class StartupItemEntry
{
    public string Source { get; set; } = string.Empty; // 来源注册表/文件夹
    public string Name { get; set; } = string.Empty; // 开机自启项名称
    public string Command { get; set; } = string.Empty; // 最终指向的启动命令路径或 Exe 路径
    public string? ExecutablePath { get; set; } // 提取后的真正可执行 exe 路径
    /// <summary>
    /// Null means no check was made: .lnk files and paths the local-path helper rejects.
    /// </summary>
    public bool? TargetExistsLocally { get; set; } // 本地是否存在目标文件（UNC 路径或不存在为 null）
    public StartupClassification Classification { get; set; } = StartupClassification.GeneralThirdParty;
    public string ClassificationLabel { get; set; } = string.Empty;
    public string Note { get; set; } = string.Empty;
}
