using System;
using System.Collections.Generic;
using System.Diagnostics.CodeAnalysis;
using System.Security.Cryptography;
using System.Text.Json;
using AdSwitchCleaner.Core.Models;

namespace AdSwitchCleaner.Core.Services
{
    /// <summary>
    /// 卸载软件的专用数据载体模型，已拆分命令行。
    /// </summary>
    public sealed record UninstallableAppItem
    {
        /// <summary>
        /// 软件注册表唯一标识符（如 GUID 或 Package Family Name）。
        /// </summary>
        public required string AppId { get; init; }

        /// <summary>
        /// 对用户直接展现的美观名称。
        /// </summary>
        public required string DisplayName { get; init; }

        /// <summary>
        /// 展示版本号。
        /// </summary>
        public string? DisplayVersion { get; init; }

        /// <summary>
        /// 开发商。
        /// </summary>
        public string? Publisher { get; init; }

        /// <summary>
        /// 统一的数据来源标签（如：传统注册表、商店应用等）。
        /// </summary>
        public required string SourceLabel { get; init; }

        /// <summary>
        /// 是否命中了已知的捆绑软件 / 厂商特征库，提示为疑似需处理对象。
        /// </summary>
        public required bool IsSuspectedBloatware { get; init; }

        /// <summary>
        /// 软件归属大类标签（如：[常规软件]、[核心系统服务]）。
        /// </summary>
        public string? CategoryTag { get; init; }

        /// <summary>
        /// 针对该软件的引导提示（如：原工具勾选的“推荐清理软件”，或者溯源引导备注）。
        /// </summary>
        public string? GuidanceNote { get; init; }

        /// <summary>
        /// 干预风险等级，分为：低危常规软件、高危流氓、广告推送、硬件驱动警示。
        /// </summary>
        public AppRiskLevel RiskLevel { get; init; } = AppRiskLevel.LowRiskNormal;

        /// <summary>
        /// 根据当前风险等级动态转换彩色风险文本标签：高危流氓 / 含广告推广 / 硬件驱动警示 / 常规软件。
        /// </summary>
        public string RiskBadgeText => RiskLevel switch
        {
            AppRiskLevel.HighRiskBloatware => "高危流氓",
            AppRiskLevel.AdPromoWarning => "含广告推广",
            AppRiskLevel.HardwareOrDriverCaution => "硬件/驱动警示",
            _ => "常规软件"
        };

        /// <summary>
        /// 建议清理的软件会附带动态的彩色引导橙色风险文案。
        /// </summary>
        public string? CautionWarning { get; init; }

        /// <summary>
        /// 直接映射读取的注册表 DisplayIcon 原始路径。
        /// </summary>
        public string? IconPath { get; init; }

        /// <summary>
        /// 图标索引值，如 2,1 后缀。
        /// </summary>
        public int IconIndex { get; init; }

        /// <summary>
        /// 卸载调用方案。
        /// </summary>
        public required UninstallLaunchMode LaunchMode { get; init; }

        /// <summary>
        /// MSI 产品标识 GUID。
        /// </summary>
        public string? MsiProductCode { get; init; }

        /// <summary>
        /// 解析出的卸载主程序路径。
        /// </summary>
        public string? ParsedExePath { get; init; }

        /// <summary>
        /// 解析出的原生卸载辅助参数列表（不含 exe）。
        /// </summary>
        public IReadOnlyList<string> ParsedArguments { get; init; } = Array.Empty<string>();

        /// <summary>
        /// 注册表原始未转义卸载命令，用于隐藏显示与兜底执行。
        /// </summary>
        public string? RawUninstallString { get; init; }
    }
}
