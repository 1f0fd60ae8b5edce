/*
 * Compile-time constants for the product's display strings and version, plus the driver site's
 * host and URLs, with a plain HTTP address kept for when HTTPS fails.
 */
using System;

namespace PrinterToolbox
{
    internal static class AppInfo
    {
        // 产品显示名
        public const string ProductName = "打印机工具箱";
        public const string CompanyName = "星河软件工作室";
        public const string DisplayName = ProductName;
        public const string BrandLine = "打印服务修复 · 打印机管理 · 驱动下载";
        public const string Version = "1.0.0";

        // 驱动天空（用于驱动匹配）
        public const string DriverSiteName = "驱动天空";
        public const string DriverSiteHost = "www.drvsky.com";
        public const string DriverSiteUrl = "https://www.drvsky.com";
        public const string DriverSiteFallbackUrl = "http://www.drvsky.com"; // HTTPS 失败时的回退
    }
}
