using System.Configuration;

namespace EfSignalRClient
{
    // 从程序配置文件 (App.config 的 appSettings) 读取服务器地址
    public class ConfigUrl
    {
        // SignalR 集线器地址
        public string? LoadMUrl()
        {
            return ConfigurationManager.AppSettings["MUrl"];
        }

        // Web 系统的根地址
        public string? LoadLUrl()
        {
            return ConfigurationManager.AppSettings["LUrl"];
        }
    }
}
