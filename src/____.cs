/*
 * Watches a list of karaoke users and downloads each new upload to the current directory. Main
 * reads "uid" or "uid:name" lines from a file into Singer objects, then polls every singer on a
 * fixed period forever. Each Singer remembers the newest upload timestamp it has seen, starting
 * from its first fetch. A poll that reports a later timestamp downloads that upload and advances
 * the timestamp. Parsing timestamps and upload addresses and writing files are handed to native
 * functions; this code fetches pages and cuts fields out of the returned text.
 */
using System;
using System.Collections;
using System.Runtime.InteropServices;
using System.Net;
using System.IO;
using System.Text;
using System.Diagnostics;

namespace 全民k歌全自动监控工具精简版
{
    class Program
    {
        /// <summary>
        /// Pass number shown in the log; it goes up once per full pass over all singers, not once
        /// per singer.
        /// </summary>
        static int count=1;
        static ArrayList lst=new ArrayList() ;

        /// <summary>
        /// Splits "uid:name" on ':' and uses only the first two pieces, so "123:abc:x" gives uid
        /// "123" and name "abc".
        /// </summary>
        static Singer GetSinger(string s)
        {
            var ss=s.Split(':');
            return new Singer(ss[0],ss[1]);
        }
        static void Main(string[] args)
        {
           //args[0]是监控周期以毫秒为单位
           // args[1]是歌手列表文件
           Console.WriteLine("全民k歌全自动监控工具精简版v1.0\t作者:zalbeza\t吾爱破解论坛");
           // The polling loop never ends by itself, so any exception, such as a bad period, is
           // what leads to the catch and then the wait for a key.
           try{
                if(args.Length!=2)
                {
                    Console.WriteLine("参数错误");
                    return;

                }
                Console.WriteLine("正在获取歌手信息");
                // Encoding.Default is the system's ANSI code page, so the list file must be saved
                // in that encoding for names to read correctly.
                string []strs=File.ReadAllLines(args[1],Encoding.Default);
                foreach (var str in strs)
                {
                    // A line is skipped if it is empty or contains "//" anywhere, not only at its
                    // start.
                    if(str==""||str.Contains("//")) continue;
                    if(str.Contains(":"))
                        lst.Add(GetSinger(str));
                    else lst.Add(new Singer(str));
                }

                if(lst.Count==0)
                {
                    Console.WriteLine("您未添加任何歌手");
                    return;
                }

                foreach (Singer singer in lst)
                {
                    Console.WriteLine("uid:{0}\t昵称:{1}\t最大时间戳:{2}",singer.Uid,singer.Name,singer.TMax);
                }

                Console.WriteLine("已开始");
                while(true)
                {
                     foreach (Singer singer in lst)
                     {
                        Console.Write("第{0}次监控\t",count);
                        Console.WriteLine("\t{0}\t{1}",singer.Monit(),DateTime.Now);
                     }
                    count++;
                    // The period is parsed again on every pass, so a non-numeric args[0] only
                    // fails after the first pass has already run.
                    System.Threading.Thread.Sleep(int.Parse(args[0]));
                }

           }catch(Exception ex)
           {
                Console.WriteLine(ex.Message);
           }finally
           {
               Console.WriteLine("按任意键退出");
               Console.ReadKey();
           }
            
        }
    }
    /// <summary>
    /// One monitored user: the id used in the query, a display name, and the newest upload
    /// timestamp seen so far, which decides whether an upload is new.
    /// </summary>
    public class Singer
    {
        private const string CGI=@"http://cgi.kg.qq.com/fcgi-bin/kg_ugc_get_homepage?jsonpCallback=callback_0&inCharset=GB2312&outCharset=utf-8&g_tk=5381&g_tk_openkey=5381&type=get_uinfo&start=1&num=8&touin=&share_uid=";
        private string src,uid,name;
        /// <summary>
        /// Newest upload timestamp known; set from the first fetch and replaced by the value
        /// Download returns.
        /// </summary>
        private int tMax;
        public string Src
        {
            // Each read makes a fresh network request.
            get {return GetS(CGI+uid.Trim());}
            set{src=value;}
        }
        public string Uid
        {
            get {return uid;}
            set{uid=value;}
        }
        public string Name
        {
            get {return name;}
            set{name=value;}
        }
        public int TMax
        {
            get {return tMax;}
            set{tMax=value;}
        }
        public  Singer(string uid)
        {
            this.uid=uid;
            src=GetS(CGI+uid.Trim());
            // GetS returns an error message instead of throwing, so a failed request is caught
            // here because its text lacks both markers; the whole process is then killed.
            if(!src.Contains("参数错误")&&!src.Contains("ok"))
            {
                Console.WriteLine("{0}\nuid:{1}\n请检查网络连接以及输入的uid是否正确\n按任意键退出",src,uid);
                Console.ReadKey();
                Process.GetCurrentProcess().Kill();
            }
            // Passing -1 asks the native parser for the newest timestamp without a lower bound.
            tMax=GetTime(src,-1);
            // The nickname is cut from the raw response text, so it is null if the text around
            // "nickname" differs in spacing.
            name=GetMiddleText(src,@"""nickname"": """,@""", ""sCityId");
        }
        public  Singer(string uid,string name)
        {
            this.uid=uid;
            this.name=name;
            src=GetS(CGI+uid.Trim());
            if(!src.Contains("参数错误")&&!src.Contains("ok"))
            {
                Console.WriteLine("{0}\nuid:{1}\n请检查网络连接以及输入的uid是否正确\n按任意键退出",src,uid);
                Console.ReadKey();
                Process.GetCurrentProcess().Kill();
            }
            tMax=GetTime(src,-1);
        }
        public bool Monit()
        {
            Console.Write(name);
            src=GetS(CGI+uid);
            // The stored timestamp is passed as the bound; only a result above it counts as new.
            int t=GetTime(src,tMax);
            if(t>tMax)
            {
                Console.WriteLine("准备下载");
                // Waits three seconds before asking for the address and downloading.
                System.Threading.Thread.Sleep(3000);
                string s=GetNew(src,tMax);
                Console.WriteLine(s);
                // The returned value replaces the stored timestamp even when the download fails.
                tMax=Download(s,tMax);
                return true;
            }
            return false;
        }
        // *   获取指定Web地址的页面内容    *
        private static string GetS(string url)
        {
            string content = string.Empty;
            try
            {
                HttpWebRequest wReq = WebRequest.Create(url) as HttpWebRequest;

                // Get Response
                wReq.Accept = @"text/html, application/xhtml+xml, */*";
                wReq.UserAgent = "Mozilla/4.0 (compatible; MSIE 6.0; Windows NT 5.1;SV1)";
                wReq.KeepAlive = true;
                wReq.ProtocolVersion = HttpVersion.Version11;
                ServicePointManager.Expect100Continue = false;

                // Any failure here, such as a DNS error or an HTTP error status, is turned into
                // the returned text by the catch below.
                HttpWebResponse wResp = wReq.GetResponse() as HttpWebResponse;

                Stream respStream = wResp.GetResponseStream();
                StreamReader reader = new StreamReader(respStream, Encoding.GetEncoding("UTF-8"));
                content = reader.ReadToEnd();
                reader.Close();
                respStream.Close();

            }
            catch (Exception ex)
            {
                content = ex.Message;
            }
            finally
            {
                GC.Collect();
            }
            return content;
        }
      /// <summary>
      /// Same request as the one-argument overload, but the caller chooses the encoding used to
      /// read the body.
      /// </summary>
      public static string GetS(string url,Encoding en)
        {
            string content = string.Empty;
            try
            {
                HttpWebRequest wReq = WebRequest.Create(url) as HttpWebRequest;

                // Get Response
                wReq.Accept = @"text/html, application/xhtml+xml, */*";
                wReq.UserAgent = "Mozilla/4.0 (compatible; MSIE 6.0; Windows NT 5.1;SV1)";
                wReq.KeepAlive = true;
                wReq.ProtocolVersion = HttpVersion.Version11;
                ServicePointManager.Expect100Continue = false;

                HttpWebResponse wResp = wReq.GetResponse() as HttpWebResponse;

                Stream respStream = wResp.GetResponseStream();
                StreamReader reader = new StreamReader(respStream, en);
                content = reader.ReadToEnd();
                reader.Close();
                respStream.Close();

            }
            catch (Exception ex)
            {
                content = ex.Message;
            }
            finally
            {
                GC.Collect();
            }
            return content;
        }
        // 获取两个字符中间的字符串
        static string GetMiddleText(string str,string leftStr,string rightStr)
        {
            // Returns null for empty input or markers, or when either marker is missing; callers
            // must allow for null.
            if(str==""||leftStr==""||rightStr=="")return null;
            int start=str.IndexOf(leftStr,0);
            // Example: for "a[xy]b" with "[" and "]", start is 1 and end is 4; after adding the
            // left length start is 2, end becomes 4-2=2, and Substring(2,2) gives "xy".
            int end=str.IndexOf(rightStr,start+1);
            if(start<0||end<0)return null;
            start+=leftStr.Length;
            end-=start;
            if(start<0||end<0)return null;
            return str.Substring(start,end);
        }
        // 获取新歌的地址
        [DllImport("Wesing.dll",CharSet=CharSet.Ansi)]
        private static extern IntPtr GetUrl(string s,int t0);
        // 获取歌曲的时间戳
        [DllImport("Wesing.dll")]
        private static extern int GetTime(string s,int protectTime);
        
        // 下载资源
        [DllImport("Wesing.dll")]
        private static extern void Down(string path,string url);
        // 获得新歌url的包装
        private static string GetNew(string s,int t0)
        {
            // The native function returns a pointer to an ANSI string, which is copied into a
            // managed string here.
            return Marshal.PtrToStringAnsi(GetUrl(s,t0));
        }
        // 把文本转换为可用作文件名的形式
        private static string ToFileName(string s)
        {
            if(s==null) return s;
            // Every character Windows forbids in file names becomes '_'; null is passed through
            // unchanged.
            foreach(char c in Path.GetInvalidFileNameChars())
                s=s.Replace(c,'_');
            return s;
        }
        // 下载新歌的过程，传入的参数是新歌的url
        private int Download(string url,int ctime)
        {
            Console.WriteLine("正在下载中");
            Random r =new Random();
            try
            {
                string all=GetS(url);
                // Once this parse succeeds, ctime holds the new timestamp, so a later failure
                // still returns it and that upload is not tried again; if the parse fails, the old
                // timestamp is returned and the next poll retries.
                ctime=int.Parse(GetMiddleText(all,"ctime\":",",\"f_lat\":"));
               string songname=ToFileName(GetMiddleText(all,@"<h2 class=""play_name"">","</h2>"));
                string ss,file;
                // Pages that mention ".mp4" are taken as video uploads and use the video address
                // field.
                if(all.Contains(".mp4"))
                {
                    ss=GetMiddleText(all,"playurl_video\":\"","&fromtag");
                }
                else
                {
                    ss=GetMiddleText(all,"playurl\":\"","&fromtag");
                }
                string ran=r.Next().ToString();
                // If the file already exists, a random number is appended to the singer's name in
                // this file's name, to avoid overwriting. The stored name stays as it is.
                string singername=name;
                if(File.Exists(string.Format(@"{0}\{1}-{2}.m4a",Directory.GetCurrentDirectory(),ToFileName(name),songname)))
                {
                    singername+=ran;
                }
                // The file always gets the .m4a extension, even for a video address.
                Down(file=string.Format(@"{0}\{1}-{2}.m4a",Directory.GetCurrentDirectory(),ToFileName(singername),songname)
                    ,ss);
                // If no file appears, the singer part is replaced by a random number, and then the
                // song name too, in case either part makes the path unusable.
                if(!File.Exists(file))
                {
                    Down(file=string.Format(@"{0}\{1}-{2}.m4a",Directory.GetCurrentDirectory(),ran,songname)
                    ,ss);
                    if(!File.Exists(file))
                    {
                        Down(file=string.Format(@"{0}\{1}-{2}.m4a",Directory.GetCurrentDirectory(),ran,r.Next().ToString())
                    ,ss);
                    }
                }

                // Success needs both an address and the file that the last download wrote.
                if(!ss.Contains("http")||!File.Exists(file))
                {
                    Console.WriteLine("下载失败,下载地址有误:{0}",ss);
                }
                else
                {
                    Console.WriteLine("下载成功:{0},最大时间戳为{1}",songname,ctime);
                }
                return ctime;
            }
            catch(Exception ex)
            {
                Console.WriteLine("下载失败,"+ex.Message);
                return ctime;
            }
            
        }
    }
}
