/*
 * Queries WMI for every Plug and Play entity, keeps those whose DeviceID starts with "USB\" and
 * records each one's ConfigManagerErrorCode. Detect then walks the static rules table, builds a
 * "USB\VID_…&PID_…" prefix per rule, and adds a Match for each rule that at least one present
 * device satisfies through IsSameDevice. If the WMI query throws, Detect returns an empty Result
 * with Available still false, so callers can tell "nothing found" apart from "could not look".
 */
using System;
using System.Collections.Generic;
using System.Management;

namespace bradelio.Utils
{
    /// <summary>
    /// USB 色差仪检测：扫描当前存在的 USB 设备，按 VID/PID 找出已登记的仪器。
    /// </summary>
    public static class DeviceDetector
    {
        // 拼成 PnP 实例 DeviceID 的前缀：USB\VID_xxxx&PID_xxxx
        private static string PrefixOf(Rule d) => "USB\\VID_" + d.Vid + "&PID_" + d.Pid;

        /// <summary>
        /// One Match is made per matching rule, not per device node, so several nodes under the
        /// same VID/PID collapse into one entry.
        /// </summary>
        public class Match
        {
            public string DeviceBrandNo, Display, HardwareId;
            public bool Exclusive;
            public bool DriverOk;  // 匹配到的设备节点都没有报错（ConfigManagerErrorCode 为 0）
        }

        public class Result
        {
            /// <summary>
            /// Becomes true only after the whole WMI enumeration finishes without throwing.
            /// </summary>
            public bool Available;
            public List<Match> Found = new List<Match>();
        }

        public static Result Detect()
        {
            var res = new Result();
            var present = new List<KeyValuePair<string, int>>(); // (DeviceID, ConfigManagerErrorCode: 0 正常)

            try
            {
                using (var searcher = new ManagementObjectSearcher("SELECT DeviceID, ConfigManagerErrorCode FROM Win32_PnPEntity"))
                using (var results = searcher.Get())
                {
                    foreach (ManagementBaseObject obj in results)
                    {
                        using (obj)
                        {
                            var id = obj["DeviceID"] as string;
                            // Non-USB nodes are dropped here, so the matching loop below only
                            // scans USB entries; the prefix test ignores case.
                            if (id == null || !id.StartsWith("USB\\", StringComparison.OrdinalIgnoreCase)) continue;
                            var errObj = obj["ConfigManagerErrorCode"];
                            int err = 0;
                            // A missing or unconvertible error code is stored as 0, so that node
                            // counts as healthy.
                            if (errObj != null) { try { err = Convert.ToInt32(errObj); } catch { err = 0; } }
                            present.Add(new KeyValuePair<string, int>(id, err));
                        }
                    }
                }
                // Set after the loop, so an exception partway through leaves it false and the
                // partial list is thrown away.
                res.Available = true;
            }
            catch
            {
                return res; // WMI 不可用时整体静默放弃
            }

            // Rules are checked in table order, so Found keeps that order; rules sharing a Display
            // but with different PIDs each produce their own Match.
            foreach (var dev in rules)
            {
                var prefix = PrefixOf(dev);
                bool running = false, driverOk = true;
                foreach (var kv in present)
                {
                    // Every rule rescans all present entries; one faulty node among several
                    // matching ones is enough to clear driverOk.
                    if (!IsSameDevice(kv.Key, prefix)) continue;
                    running = true;
                    if (kv.Value != 0) driverOk = false; // 设备节点处于错误状态
                }
                if (!running) continue;
                // HardwareId drops the leading "USB\" via Substring(4), e.g. prefix
                // "USB\VID_1782&PID_3D00" gives "VID_1782&PID_3D00".
                res.Found.Add(new Match
                {
                    DeviceBrandNo = dev.DeviceBrandNo, Display = dev.Display,
                    HardwareId = prefix.Substring(4), Exclusive = dev.Exclusive,
                    DriverOk = driverOk
                });
            }
            return res;
        }

        // 前缀之后必须紧跟 '\' 或 '&'，避免把更长的 PID 误当成同一设备
        private static bool IsSameDevice(string deviceId, string prefix)
        {
            // An ID no longer than the prefix is rejected because a following character must
            // exist. With prefix "USB\VID_1A86&PID_7523", "USB\VID_1A86&PID_75230\X" fails since
            // the next char is '0', while "USB\VID_1A86&PID_7523\5&1" passes.
            if (deviceId.Length <= prefix.Length) return false;
            char next = deviceId[prefix.Length];
            return (next == '\\' || next == '&')
                && deviceId.StartsWith(prefix, StringComparison.OrdinalIgnoreCase);
        }

        // ---------------- 硬件清单 ----------------

        private class Rule
        {
            public string Vid, Pid, DeviceBrandNo, Display;
            public bool Exclusive;
        }

        /// <summary>
        /// Vid and Pid are the hex strings exactly as they appear in a DeviceID; Exclusive is
        /// copied into the Match unchanged.
        /// </summary>
        private static readonly Rule[] rules = new Rule[]
        {
            new Rule { Vid = "1782", Pid = "3D00", DeviceBrandNo = "snh", Display = "三恩时 YS30系列",   Exclusive = true },
            new Rule { Vid = "1782", Pid = "3D01", DeviceBrandNo = "snh", Display = "三恩时 YS30系列",   Exclusive = true },
            new Rule { Vid = "1782", Pid = "3D02", DeviceBrandNo = "snh", Display = "三恩时 YS30系列",   Exclusive = true },
            new Rule { Vid = "1782", Pid = "4D00", DeviceBrandNo = "snh", Display = "三恩时 YS30系列",   Exclusive = true },
            // 0483:5740 是 STM32 USB 虚拟串口（CDC ACM）
            new Rule { Vid = "0483", Pid = "5740", DeviceBrandNo = "snh-ST700d", Display = "STM32虚拟串口(可能是三恩时TS系列USB直连)", Exclusive = false },
            // 1A86:7523 是 CH340 USB 串口
            new Rule { Vid = "1A86", Pid = "7523", DeviceBrandNo = "snh-ST700d", Display = "CH340串口(可能是三恩时TS系列蓝牙dongle)", Exclusive = false },
        };
    }
}
