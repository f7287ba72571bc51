/*
 * Holds the program's display texts as one table per culture, each keyed by the text's source
 * form. The zh_CN table maps English keys to Chinese. The en_US table maps the Chinese menu names
 * of EnumMenuItem to English, plus a few English keys whose wording changes.
 */
using System.Collections.Generic;

namespace DalviRel.Locale
{
    /// <summary>
    /// The program's texts by culture (zh_CN, en_US) and key; MainWindowViewModel.LoadConfiguration loads them from DalviRel.Locale.dll.
    /// A key without a text stands for itself.
    /// </summary>
    public static class LocaleResource
    {
        /// <summary>
        /// The property has only a getter, so the outer table cannot be swapped, but both tables
        /// stay writable. Culture keys use an underscore (zh_CN, not zh-CN). Lookups use the
        /// default case-sensitive ordinal comparer, so keys must match exactly, trailing space
        /// included, as in "Expired Count set to ". Both cultures map en_US to English, so that
        /// language choice reads the same in either. Menu names such as 系统 have no zh_CN entry, and
        /// Focus, Gate and Language have none in en_US, so those tables leave them untranslated.
        /// </summary>
        public static Dictionary<string, Dictionary<string, string>> DictLocale { get; } = new Dictionary<string, Dictionary<string, string>>
        {
            ["zh_CN"] = new Dictionary<string, string>
            {
                ["DalviRel"] = "DalviRel 运动控制",
                ["Language"] = "语言",
                ["en_US"] = "English",
                ["Focus"] = "对焦",
                ["Gate"] = "门控",
                ["Add Motion"] = "添加运动",
                ["Add this device"] = "添加此设备？",
                ["Axis not found!"] = "找不到轴！",
                ["Can't config a connected device!"] = "不能配置已连接的设备！",
                ["Can't remove a connected device!"] = "不能删除已连接的设备！",
                ["Choose an enabled trigger channel!"] = "请选择一个已启用的触发通道！",
                ["Configure"] = "配置",
                ["Controller not found!"] = "找不到控制器！",
                ["Expired Count set to "] = "过期点数设为 ",
                ["Failed to match the GUID with available device type!"] = "GUID 与可用的设备类型不匹配！",
                ["Failed to restore motion list!"] = "恢复运动列表失败！",
                ["Motion not found!"] = "找不到运动！",
                ["Oscilloscope"] = "示波器",
                ["Point-to-point move"] = "点到点运动",
                ["Quit now?"] = "现在退出？",
                ["Remove this device?"] = "删除此设备？",
                ["Remove this motion?"] = "删除此运动？",
                ["Remove"] = "删除",
                ["Save Config?"] = "保存配置？",
                ["Unsupported type!"] = "不支持的类型！",
                ["Warning"] = "警告",
                ["TargetPosition"] = "目标位置",
                ["Velocity"] = "速度",
            },
            ["en_US"] = new Dictionary<string, string>
            {
                ["DalviRel"] = "DalviRel Motion Control",
                ["en_US"] = "English",
                ["系统"] = "System",
                ["登录"] = "Log in",
                ["注销"] = "Log out",
                ["扫描设备"] = "Scan devices",
                ["添加设备"] = "Add device",
                ["控制器"] = "Controller",
                ["驱动器"] = "Driver",
                ["系统设置"] = "Settings",
                ["退出"] = "Exit",
                ["查看"] = "View",
                ["日志"] = "Log",
                ["历史故障信息"] = "Fault history",
                ["产品信息"] = "Product information",
                ["参数"] = "Parameters",
                ["ADC参数"] = "ADC parameters",
                ["伺服参数"] = "Servo parameters",
                ["在线伺服参数"] = "Online servo parameters",
                ["离线伺服参数"] = "Offline servo parameters",
                ["参数对比"] = "Compare parameters",
                ["对象字典"] = "Object dictionary",
                ["功能"] = "Functions",
                ["录制动作"] = "Record motions",
                ["结束录制"] = "Finish recording",
                ["重放动作"] = "Replay motions",
                ["IO控制"] = "IO control",
                ["回零"] = "Homing",
                ["运动"] = "Motion",
                ["软复位"] = "Soft reset",
                ["工具"] = "Tools",
                ["固件升级"] = "Firmware update",
                ["虚拟键盘"] = "On-screen keyboard",
                ["示波器"] = "Oscilloscope",
                ["帮助"] = "Help",
                ["手册"] = "Manual",
                ["关于"] = "About",
                ["Add this device"] = "Add this device?",
                ["TargetPosition"] = "Target position",
            },
        };
    }
}
