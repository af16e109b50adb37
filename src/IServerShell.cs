/// <summary>
/// 服务器的外壳，服务器通过它输出日志
/// </summary>
interface IServerShell
{
    void Log(string format, params object[] args);
}
