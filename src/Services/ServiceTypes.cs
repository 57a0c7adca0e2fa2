/*
 * Holds shared data types for the services: event arguments for captured frames and notifications,
 * an init-only firewall status snapshot, and static limits and checks for ports, paths, frame
 * rates and bitrates, plus default frame and thumbnail sizes.
 */
using System;
using System.IO;
using System.Linq;

namespace CyreMex.Avalonia.Services
{
    /// <summary>
    /// 帧捕获事件参数
    /// </summary>
    public class FrameCapturedEventArgs : EventArgs
    {
        /// <summary>
        /// Being required and init-only, the frame must be set in the object initializer and cannot
        /// be replaced afterwards.
        /// </summary>
        public required CaptureFrame Frame { get; init; }
    }

    /// <summary>
    /// 防火墙同步状态快照，供服务层与 WebUI 共用。
    /// </summary>
    public sealed class FirewallStatus
    {
        /// <summary>
        /// All properties are init-only, so a status cannot change once it has been built.
        /// </summary>
        public string Context { get; init; } = "";
        public bool IsAvailable { get; init; }
        public bool FirewallEnabled { get; init; }
        public bool RulesApplied { get; init; }
        public bool AllInboundBlocked { get; init; }
    }

    /// <summary>
    /// 通知事件参数
    /// </summary>
    public class NotificationEventArgs : EventArgs
    {
        public string Message { get; set; } = string.Empty;
        public NotificationType Type { get; set; }
        public int Duration { get; set; }
    }

    /// <summary>
    /// 输入验证工具类
    /// </summary>
    public static class InputValidation
    {
        /// <summary>
        /// 端口号及路径长度限制
        /// </summary>
        public const int MinPort = 1;
        public const int MaxPort = 65535;
        public const int MaxPathLength = 260;

        /// <summary>
        /// 帧率、码率及分辨率限制
        /// </summary>
        public const int MinFrameRate = 1;
        public const int MaxFrameRate = 120;
        public const int MinBitrate = 100_000;
        public const int MaxBitrate = 50_000_000;
        public const int MinResolution = 320;
        public const int MaxResolution = 7680;

        /// <summary>
        /// 验证端口号是否在有效范围内
        /// </summary>
        public static bool IsValidPort(int port)
        {
            // Inclusive bounds: 1 and 65535 pass, 0 and 65536 fail.
            return port >= MinPort && port <= MaxPort;
        }

        /// <summary>
        /// 检查文件路径是否安全（防止路径遍历攻击）
        /// </summary>
        public static bool IsValidFilePath(string path)
        {
            // Null, empty or whitespace-only input is rejected before any other check.
            if (string.IsNullOrWhiteSpace(path))
                return false;

            // 检查路径长度
            if (path.Length > MaxPathLength)
                return false;

            // 检查是否包含非法字符
            char[] invalidChars = Path.GetInvalidPathChars();
            // The invalid-character set comes from the runtime platform, so the same path can pass
            // on one operating system and fail on another.
            if (path.Any(c => invalidChars.Contains(c)))
                return false;

            // 检查路径遍历
            if (path.Contains("..") || path.Contains("~"))
                return false;

            // Absolute paths can reach this line, while any ".." substring, even inside a name
            // such as "a..b", and any "~" have already failed.
            return true;
        }

        /// <summary>
        /// 验证帧率是否有效
        /// </summary>
        public static bool IsValidFrameRate(int frameRate)
        {
            // Inclusive 1 to 120; the mock service's target of 30 lies inside this range.
            return frameRate >= MinFrameRate && frameRate <= MaxFrameRate;
        }

        /// <summary>
        /// 验证视频码率是否有效
        /// </summary>
        public static bool IsValidBitrate(int bitrate)
        {
            // Inclusive bounds: 100_000 and 50_000_000 both pass.
            return bitrate >= MinBitrate && bitrate <= MaxBitrate;
        }

        /// <summary>
        /// 默认分辨率 (1920x1080)
        /// </summary>
        public const int DefaultWidth = 1920;
        /// <summary>
        /// The mock service builds every frame at this width and height.
        /// </summary>
        public const int DefaultHeight = 1080;

        /// <summary>
        /// 缩略图分辨率
        /// </summary>
        public const int ThumbnailWidth = 320;
        public const int ThumbnailHeight = 240;
    }
}
