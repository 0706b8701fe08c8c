/*
 * Maps the names of entertainment apps to the web addresses they open, and tells which app names
 * open in a browser.
 */
namespace FlightDeck;

public static class EntertainmentApps
{
    public static readonly IReadOnlyDictionary<string,string> Sites=new Dictionary<string,string>{["4399"]="https://www.4399.com/",["抖音"]="https://www.douyin.com/",["腾讯视频"]="https://v.qq.com/",["爱奇艺"]="https://www.iqiyi.com/",["bilibili"]="https://www.bilibili.com/"};
    /// <summary>
    /// True for any of the three fixed names or any key of Sites; names must match exactly,
    /// including case.
    /// </summary>
    public static bool IsBrowser(string name)=>name is "飞行" or "SIMBRIEF" or "地图" || Sites.ContainsKey(name);
}
