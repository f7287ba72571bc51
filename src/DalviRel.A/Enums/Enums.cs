namespace DalviRel.A.Enums
{
    /// <summary>The ids of the commands in ICommandManagerService.</summary>
    public enum EnumCommandID
    {
        AddNewController,
        AddNewDriver,
        Configure,
        RemoveDevice,
        AddMotion,
        ViewLog,
        ShowOscilloscope
    }

    /// <summary>The ids of the context menus in IContextMenuManagerService; the same names as EnumDeviceType.</summary>
    public enum EnumContextMenuID
    {
        ServoController,
        ServoDriver
    }

    /// <summary>The raw names of the main menu's items; Multilingual translates them.</summary>
    public enum EnumMenuItem
    {
        系统, 登录, 注销, 扫描设备, 添加设备, 控制器, 驱动器, 系统设置, Language, 中文, en_US, 退出,
        查看, 日志, 历史故障信息, 产品信息,
        参数, Focus, Gate, ADC参数, 伺服参数, 在线伺服参数, 离线伺服参数, 参数对比, 对象字典,
        功能, 录制动作, 结束录制, 重放动作, IO控制, 回零, 运动, 软复位,
        工具, 固件升级, 虚拟键盘, 示波器,
        帮助, 手册, 关于
    }

    /// <summary>What releasing the detail view does.</summary>
    public enum EnumReleaseDetailViewInfo
    {
        SaveConfig
    }

    public enum EnumUserOperations
    {
    }

    /// <summary>The kinds of device, as IDeviceManagerService.AddNewDevice takes them.</summary>
    public enum EnumDeviceType
    {
        None = 0,
        ServoController = 1,
        ServoDriver = 2
    }

    public enum EnumTimeUnit
    {
        ns,
        us,
        ms,
        s,
        m,
        h
    }

    public enum EnumSamplingMethod
    {
        Continuous,
        Trigger
    }

    public enum EnumTriggerEdge
    {
        Rising,
        Falling
    }

    /// <summary>The operations of IMessageService messages; none for plain data.</summary>
    public enum EnumCommunicationOperation
    {
        /// <summary>The sample was lost; its data is NaN.</summary>
        MISSEDDATA
    }
}
