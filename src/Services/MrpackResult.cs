/*
 * Carries what the mrpack handler reports back; InstallAsync copies each non-blank text field over
 * the pack info.
 */
namespace GarvoLor.Services;

/// <summary>mrpack 清单的解析结果：文件数与整合包名称、版本、加载器信息。</summary>
internal sealed class MrpackResult
{
    public int FileCount { get; init; }
    public string Name { get; init; } = "";
    public string Version { get; init; } = "";
    public string McVersion { get; init; } = "";
    public string Loader { get; init; } = "fabric";
    public string LoaderVersion { get; init; } = "";
}
