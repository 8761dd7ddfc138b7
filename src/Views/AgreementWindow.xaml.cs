/*
 * Shows the full user agreement in a modal dialog and records whether the user accepts it. Ask
 * creates the window under a given owner and turns the dialog result into a plain bool. Accepting
 * loads the stored settings, sets the consent flag and a local timestamp, saves them, and closes
 * with true. Declining or closing the window closes it with false and leaves the stored settings
 * untouched, so any earlier consent survives. Dragging the header moves the window.
 */
using System.Diagnostics;
using System.Windows;
using System.Windows.Input;
using GarvoLor.Services;

namespace GarvoLor.Views;

public partial class AgreementWindow
{
    /// <summary>
    /// BodyText exists only after InitializeComponent, so the text is assigned after it.
    /// </summary>
    public AgreementWindow()
    {
        InitializeComponent();
        BodyText.Text = Agreement;
        UiMotion.DialogIn(this, 0.97);
    }

    /// <summary>
    /// A raw string literal whose closing quotes sit at column zero. No indentation is stripped,
    /// line breaks stay as written, and the quotation marks inside need no escaping.
    /// </summary>
    private const string Agreement = """
繁花梦启动器用户协议（完整版）
最后更新：2026-11-26
生效日期：2026-11-26

【重要提示】
请在使用繁花梦启动器（以下简称“本软件”）前，逐条阅读并理解本协议全部内容，特别是免除或限制责任的条款、账号与数据条款、服务器准入条款。你点击“同意并继续”或实际使用本软件，即表示你已阅读、理解并同意接受本协议全部条款；如你不同意任何条款，请点击“不同意”并停止使用本软件。首次启动时点击“不同意”，本软件将直接退出。

一、定义与协议范围
1.1 “本软件”指繁花梦启动器及其随附的安装包、更新包、配置文件、内置组件和文档。
1.2 “本服务”指本软件提供的游戏版本下载、整合包下载与校验、Java 运行环境准备、Microsoft 正版登录、游戏启动、服务器地址连接及相关辅助功能。
1.3 “服务器”指由繁花梦服务器运营方独立运营的 Minecraft 服务器（play-server.example），以及服务器使用的插件、接口、公告和规则。
1.4 “用户”指下载、安装、启动或使用本软件的自然人；未成年人应在监护人陪同下阅读并决定是否使用。
1.5 本协议适用于本软件的全部功能，包括以后新增、调整或替换的功能。服务器内的玩家协议、公告、活动规则和处罚规则同时适用；二者不一致时，涉及服务器内行为的以服务器规则为准。

二、协议的接受、变更与终止
2.1 本协议可能因法律法规、游戏版本、第三方服务规则或运营需要而更新。更新后的协议随启动器版本或服务器公告发布；你继续使用即视为接受更新内容。
2.2 如果你不接受更新后的协议，应停止使用并删除本软件及本地数据；已经产生的服务器行为仍按服务器规则处理。
2.3 你违反本协议、法律法规或服务器规则时，我们可暂停、限制或终止向你提供本软件的部分或全部功能，并有权删除相关本地配置或拒绝提供服务；情节严重的，移交有关部门处理。
2.4 本协议的任何条款被认定无效或不可执行，不影响其余条款的效力。

三、服务内容与性质
3.1 本软件是面向繁花梦服务器玩家的免费桌面启动工具，不是 Mojang Studios、Microsoft、Mojang AB 或其关联公司的官方产品；本软件与上述公司不存在隶属、代理、合作或背书关系。
3.2 本软件不提供 Minecraft 账户、正版授权或游戏所有权；安装游戏版本时，启动器会从 Mojang 官方地址和 BMCLAPI 等公开镜像获取版本清单、依赖库、资源索引、客户端和整合包文件，并做完整性校验。Minecraft 游戏软件、资源、商标及相关内容归 Mojang Studios、Microsoft 及其许可方所有；你应通过正版渠道获得游戏，并遵守 Minecraft EULA（https://www.minecraft.net/eula）。若你不同意从公开镜像下载游戏文件，请不要使用自动安装功能，可自行准备合法取得的游戏文件。
3.3 本软件不提供“离线登录”“破解登录”或绕过正版验证的功能；仅支持 Microsoft 正版账户登录。
3.4 服务器由运营方独立维护，可能因维护、升级、网络攻击、运营商线路或不可抗力暂停、延迟或中断；本软件不对服务器的在线状态、人数、延迟、版本内容或持续运营作出保证。
3.5 本软件可能展示服务器公告、更新日志、整合包说明和第三方链接。这些内容由相应提供方负责，本软件不对其准确性、完整性或合法性作保证。

四、Microsoft 账户、正版验证与登录
4.1 你须使用本人合法持有的 Microsoft 账户登录，并授权本软件通过 Microsoft OAuth、Xbox Live 与 Minecraft Services 完成正版验证。你应妥善保管账户、密码、二次验证设备和授权令牌，不得向他人出借、出售或共享账户。
4.2 本软件不会要求你输入 Microsoft 账户密码。登录在微软官方页面完成，本软件仅接收验证后的令牌、玩家名、UUID、XUID 和皮肤/披风档案等必要信息。
4.3 授权令牌使用 Windows DPAPI 加密后保存在本机 GarvoLor 目录的 auth.json 中；清除登录状态或切换账户会删除旧令牌。若系统加密不可用，本软件会拒绝以明文保存登录凭据。
4.4 你可以随时在个人主页退出登录，或直接删除 GarvoLor 目录中的 auth.json。退出登录不影响服务器内已经产生的数据，但可能导致下次启动需要重新验证。
4.5 因账户被盗、令牌泄露、共享账户、违反 Microsoft 服务条款或正版授权异常导致的登录失败、封禁或数据损失，由你自行承担；本软件可在发现异常时拒绝登录或停止启动。

五、游戏文件、Java、下载、校验与本地数据
5.1 游戏版本清单、依赖库、资源文件和 Fabric 元数据优先使用 BMCLAPI 等公开镜像以提升大陆网络下的下载速度，官方地址作为回退；本软件会对下载结果进行必要的完整性校验，但不对第三方镜像的持续可用性、速度或内容作保证。
5.2 整合包可能采用 .mrpack（Modrinth 格式）或普通 zip。对于 .mrpack，本软件会读取 modrinth.index.json，按清单逐个下载客户端文件，并校验 SHA1、SHA512 和文件大小；校验失败会中止安装。普通 zip 会进行路径越界检查和解压。
5.3 启动器在拉起游戏前会向繁花梦服务器提交一次性加密票据，用于完成进服准入；启动器不再向游戏实例补装 bravelio-client 等握手 mod，也不会读取你的聊天内容、密码或账户令牌。
5.4 本软件只在 exe 所在目录创建 .minecraft 游戏目录和 GarvoLor 启动器目录；配置、缓存、日志、Java 运行环境和下载文件均位于其中。卸载时删除这两个目录即可，但请先备份存档。
5.5 下载和安装需要网络、磁盘空间与一定时间；单个游戏版本通常需要数百 MB，整合包和 Java 运行环境可能更大。请确保磁盘剩余空间充足，并在下载完成前不要强制关闭启动器。
5.6 更新整合包或游戏版本时可能覆盖旧文件；本软件不保证自动清理旧版本中已删除的模组、配置或缓存，也不对因覆盖、磁盘损坏、杀毒软件误删或强制关机造成的存档损坏承担责任。请自行备份重要存档。

六、整合包、模组与第三方组件
6.1 整合包可能包含第三方模组、资源包、配置文件、脚本和字体。其版权、许可、安全性及兼容性由整合包作者和组件作者负责；你应自行确认来源可信。
6.2 启动器不再内置用于进服握手的 bravelio-client 或 Fabric API；整合包内的第三方组件仍受其各自许可证约束。
6.3 你不得将整合包中的付费模组、闭源资源或他人作品进行二次分发、售卖或用于商业用途，除非已获得权利人明确授权。
6.4 因安装不兼容模组、使用过时版本、修改配置或混用其他启动器造成的崩溃、回档、封禁或数据丢失，由你自行承担；本软件可提供日志用于排查，但不保证修复第三方组件问题。

七、用户行为规范
7.1 你应遵守中华人民共和国法律法规、网络安全规定、Microsoft 服务条款、Minecraft EULA 和服务器规则，不得利用本软件从事任何违法或侵害他人权益的行为。
7.2 禁止使用外挂、作弊客户端、自动瞄准、飞行、透视、刷物品、复制漏洞、恶意利用服务端漏洞或任何破坏游戏公平性的行为。
7.3 禁止对服务器、API 中转站、启动器更新服务器或其他玩家实施拒绝服务攻击、端口扫描、压力测试、入侵、窃取数据、传播恶意软件或钓鱼。
7.4 禁止破解、逆向、篡改本软件或服务器插件以绕过正版验证、准入验证、封禁或付费限制；禁止将本软件用于商业再分发、代练工作室、账号租售或其他未经授权的商业用途。
7.5 禁止发布、传播违法、色情、暴力、恐怖、歧视、骚扰、诈骗、赌博、外挂教程或侵犯他人隐私的内容；禁止冒充官方人员、其他玩家或服务器管理员。
7.6 你应对自己的账户、设备、网络和操作负责；因共享账户、出借设备、点击不明链接或安装来路不明的模组造成的损失，由你自行承担。

八、服务器准入、封禁与申诉
8.1 繁花梦服务器启用了启动器准入。繁花梦启动器会在进服前把当前账户的 Minecraft 访问令牌提交给 API，由 API 向 Mojang 校验正版档案，再签发 180 秒 RSA 短期票据；服务端插件验签并绑定 UUID、玩家名和一次性 nonce。客户端不内置任何对称密钥，没有合法票据的客户端会被拒绝进入。该机制不读取你的聊天记录或账户密码。
8.2 服务器可能根据 UID、XUID、玩家名、IP、设备信息、行为记录或封禁名单进行准入判断。被封禁的玩家将被拒绝进入，并显示封禁原因、状态和申诉地址；申诉地址以服务器公告为准（当前为 appeal.play-server.example）。
8.3 服务器运营方有权对作弊、破坏、诈骗、骚扰、恶意利用漏洞、攻击服务器或其他违规行为作出警告、踢出、临时封禁、永久封禁、清除数据等处理。本软件无权解除服务器处罚，也不对处罚结果作保证。
8.4 你使用非繁花梦启动器、修改启动器、阻断准入请求或使用被篡改的整合包时，将无法生成合法票据并通过服务器验证。由此造成的无法进服、数据不同步或封禁，由你自行承担。

九、隐私与数据保护
9.1 本软件在本机保存的必要数据包括：启动器设置、账户玩家名/UUID/XUID、加密后的登录令牌、整合包实例信息、下载缓存、Java 运行环境和运行日志。
9.2 本软件不会主动上传你的本地存档、聊天记录、密码、浏览器数据或通讯录；与 api.play-server.example 的通信仅用于获取服务器公告、状态、整合包清单、版本更新和必要的服务器准入信息。
9.3 服务器运营方可能按其公告和《隐私政策》（https://www.play-server.example/privacy.html）收集玩家的 IP、UUID、XUID、在线时长、进服记录和违规记录，用于服务器运营、安全风控和申诉处理；该等数据由服务器运营方负责。请在使用前阅读该政策，了解数据跨境、保存期限和你的权利。
9.4 你可以删除本软件目录以清除本地数据；删除后无法恢复，已产生的服务器数据需按服务器规则处理。
9.5 请勿在公共电脑上保持登录状态；使用完毕后应退出登录并删除 auth.json，避免他人使用你的账户。

十、知识产权
10.1 本软件的界面、代码、图标、文案和内置资源受著作权法保护；未经权利人书面许可，不得复制、修改、反向工程、拆解、再发布或用于商业目的。
10.2 Minecraft、Mojang、Microsoft、Xbox、Fabric、Modrinth 等名称、商标和作品归其各自权利人所有；本协议不授予你任何商标或品牌使用权。
10.3 整合包、模组、资源包和第三方组件的知识产权归各自作者所有；你应遵守其许可证和授权范围。

十一、免责声明与责任限制
11.1 本软件按“现状”和“可用”状态提供，不作任何明示或默示的保证，包括但不限于适销性、特定用途适用性、不侵权、无病毒、不中断或无错误。
11.2 在法律法规允许的最大范围内，本软件作者、贡献者和服务器运营方不对因使用或无法使用本软件造成的直接、间接、偶然、特殊或后果性损失承担责任，包括存档损坏、数据丢失、账号封禁、设备故障、利润损失或第三方索赔。
11.3 本软件不对第三方下载源、整合包、模组、服务器插件、网络线路或 Microsoft 服务的可用性、安全性、合法性作保证；你应自行评估风险并备份重要数据。
11.4 任何情况下，本软件作者对因本协议产生的责任总额不超过你为使用本软件实际支付的费用（本软件免费，故上限为零）；法律另有强制规定的除外。
11.5 本条款不排除或限制依法不能排除或限制的责任。

十二、未成年人保护
12.1 未满十八周岁的用户应在监护人陪同下阅读本协议，并在取得监护人同意后使用本软件和服务器。
12.2 监护人应合理限制未成年人的游戏时间、消费和社交行为，防止沉迷；本软件不提供防沉迷绕过功能。
12.3 未成年人不得未经监护人同意进行任何付费、账号交易或线下约见；因违反本款造成的损失由监护人及本人承担。

十三、通知、投诉与联系方式
13.1 本软件的通知可通过启动器公告、更新日志、弹窗或服务器公告发布；你应定期查看。
13.2 服务器封禁申诉、违规举报和玩家纠纷请通过服务器公告的申诉地址（当前为 appeal.play-server.example）提交；本软件不代为处理服务器处罚。
13.3 对本软件功能、协议或隐私有疑问，可通过繁花梦服务器官方公告中的联系方式反馈；隐私政策见 https://www.play-server.example/privacy.html，服务条款见 https://www.play-server.example/terms.html。请勿通过非官方渠道提供账户密码或验证码。

十四、适用法律与争议解决
14.1 本协议的订立、效力、解释、履行和争议解决适用中华人民共和国法律。
14.2 因本协议产生的争议，双方应先友好协商；协商不成的，任何一方可向有管辖权的人民法院提起诉讼。
14.3 本协议部分条款无效或不可执行的，不影响其他条款的效力；无效条款应由双方协商替换为最接近原意的有效条款。

十五、其他
15.1 本协议构成你与本软件作者之间关于本软件的完整协议，取代此前的口头或书面说明。
15.2 本软件作者未行使或延迟行使本协议项下的任何权利，不构成对该权利的放弃。
15.3 本协议标题仅为阅读方便，不影响条款含义。
15.4 如本协议与服务器公告、第三方许可证或法律法规冲突，以法律法规和相应权利人的许可证为准；服务器内行为以服务器公告为准。

再次提醒：Minecraft 游戏本体、资源与账户由 Microsoft/Mojang 提供，本软件与官方无隶属关系；请通过正版渠道获取游戏，并遵守 Minecraft EULA。感谢你使用繁花梦启动器。
""";

    /// <summary>
    /// Returns true only when the user pressed accept. Callers do not need to read settings to
    /// learn the outcome of this dialog.
    /// </summary>
    public static bool Ask(Window owner)
    {
        // An owned window stays above its owner while open.
        var win = new AgreementWindow { Owner = owner };
        // ShowDialog returns a nullable bool, and comparing with true maps both false and null to
        // false.
        return win.ShowDialog() == true;
    }

    private void Header_MouseLeftButtonDown(object sender, MouseButtonEventArgs e)
    {
        // DragMove is only valid while the left button is down, so it runs only on a press.
        if (e.ButtonState == MouseButtonState.Pressed) DragMove();
    }

    private void Accept_Click(object sender, RoutedEventArgs e)
    {
        // Loading first and changing two fields keeps every other stored setting intact when the
        // whole object is saved back.
        var settings = SettingsStore.Load();
        settings.AgreementAccepted = true;
        // The "s" pattern gives sortable local time with no zone offset, such as a date followed
        // by "T09:05:03".
        settings.AgreementAcceptedAt = System.DateTime.Now.ToString("s");
        // A failed save still accepts for this session. The warning explains that the question
        // will come back on the next launch.
        if (!SettingsStore.Save(settings))
            UiDialog.Warn(Window.GetWindow(this), "用户协议",
                "同意状态没能保存到本地。本次可以继续使用，但下次启动会再次询问。", "知道了");
        // Setting DialogResult on a modally shown window closes it and becomes the value
        // ShowDialog returns.
        DialogResult = true;
    }

    private void Privacy_Click(object sender, RoutedEventArgs e)
    {
        try
        {
            // UseShellExecute is set so the address opens in the system's default handler instead
            // of being run as an executable.
            Process.Start(new ProcessStartInfo("https://www.play-server.example/privacy.html") { UseShellExecute = true });
        }
        catch
        {
        }
    }

    private void Decline_Click(object sender, RoutedEventArgs e)
    {
        // Gives the same false result as closing the window; neither path touches stored consent.
        DialogResult = false;
    }

    private void Close_Click(object sender, RoutedEventArgs e)
    {
        // Treated exactly like declining.
        DialogResult = false;
    }
}
