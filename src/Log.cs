/*
 * Appends text logs to files under a base directory, choosing a subfolder by LogType, then a month
 * folder, then one file per day, optionally with a name prefix. GetIns() returns one shared
 * instance rooted at the application base directory, while GetIns(path) creates a new instance on
 * each call. The public writers add a timestamp and dashed separators to the text and pass it to
 * WriteLog. WriteLog builds the path and calls FilesOperation.SaveFile, which appends under a
 * process-wide lock. Every step swallows its exceptions, so logging never throws to callers.
 */
using System;
using System.Collections.Generic;
using System.Linq;
using System.Text;

namespace FaceLoginFunc
{
    /// <summary>
    /// 错误日志类
    /// </summary>
    public class Log
    {
        /// <summary>
        /// Only these three values map to a subfolder; any other value writes straight into the
        /// month folder under the base path.
        /// </summary>
        public enum LogType
        {
            System = 0, Error = 10, 
            OpLog = 30,
        }

        static Log _instance = new Log();
        public static Log GetIns()
        {
            return _instance;
        }
        /// <summary>
        /// Creates a new instance on each call; it shares no state with the singleton except the
        /// static file lock.
        /// </summary>
        public static Log GetIns(string strLogPath)
        {
            return new Log(strLogPath);
        }
        private object lockHelper = new object();
        /// <summary>
        /// The constructor always overwrites this initial value.
        /// </summary>
        private string LogPath = System.AppDomain.CurrentDomain.BaseDirectory;
        #region 写系统日志
        /// <summary>
        /// 构造函数
        /// </summary>
        public Log()
            : this(System.AppDomain.CurrentDomain.BaseDirectory)
        {

        }
        /// <summary>
        /// 构造函数
        /// </summary>
        /// <param name="strLogPath">记录日志的物理地址</param>
        public Log(string strLogPath)
        {           
            // Joined to subfolder names without a separator, so a custom path needs a trailing
            // backslash.
            LogPath = strLogPath;
        }
        #endregion
        #region 记录日志
        private  void WriteLog(string LogStr, LogType logType)
        {
            try
            {            

                string _LogPath = LogPath;

                switch (logType)
                {
                    case LogType.System:
                        // Example: base C:\app\ with System gives C:\app\Log\System\, then the
                        // yyyyMM folder and the yyyy-MM-dd.log file.
                        _LogPath += "Log\\System\\";
                        break;
                    case LogType.Error:
                        _LogPath += "Log\\Error\\";
                        break;
                    case LogType.OpLog:
                        _LogPath += "Readme\\OpLog\\";
                        break;
                }
                _LogPath += DateTime.Now.ToString("yyyyMM") + "\\";
                string filename = DateTime.Now.ToString("yyyy-MM-dd") + ".log";
                FilesOperation fo = new FilesOperation();
                fo.SaveFile(_LogPath, filename, LogStr, "UTF-8");
            }
            catch
            {

            }

        }

        private  void WriteLog(string LogStr, LogType logType, string LogFileName)
        {
            try
            {

                string _LogPath = LogPath;

                switch (logType)
                {
                    case LogType.System:
                        _LogPath += "Log\\System\\";
                        break;
                    case LogType.Error:
                        _LogPath += "Log\\Error\\";
                        break;
                    case LogType.OpLog:
                        _LogPath += "Readme\\OpLog\\";
                        break;
                }
                _LogPath += DateTime.Now.ToString("yyyyMM") + "\\";
                // The prefix goes before the day, for example FaceCheck_ followed by the
                // yyyy-MM-dd date and .log.
                string filename = LogFileName + "_" + DateTime.Now.ToString("yyyy-MM-dd") + ".log";
                FilesOperation fo = new FilesOperation();
                fo.SaveFile(_LogPath, filename, LogStr, "UTF-8");
            }
            catch
            {

            }

        }
        #endregion

        public void WriteErrorLog(Exception ex, LogType logType)
        {
            try
            {
                DateTime dtm = DateTime.Now;  //2014-09-15 16:42:18:5844
                // Milliseconds are not zero-padded, so 5 ms prints as ":5" rather than ":005".
                string str = "[" + dtm.ToString("yyyy-MM-dd HH:mm:ss:") + dtm.Millisecond.ToString() + "] ";
                StringBuilder sbMessage = new StringBuilder();
                sbMessage.AppendLine("----------------------------------");
                // The first two lines hold the innermost exception; the later lines repeat the
                // outer exception's message, source and stack.
                sbMessage.AppendFormat("{0} Error Msg：{1}", str, ex.GetBaseException().Message);
                sbMessage.AppendLine();
                sbMessage.AppendFormat("{0} Stack：{1}", str, ex.GetBaseException().StackTrace);
                sbMessage.AppendLine();
                // Records the LogType name, such as Error.
                sbMessage.AppendFormat("{0} Ect：{1}", str, logType);

                //导出Message，Source，Stack等信息。由于读取较慢，暂只记录三个
                sbMessage.AppendLine();
                sbMessage.AppendFormat("{0} {1}", str, ex.Message);
                sbMessage.AppendLine();
                sbMessage.AppendFormat("{0} {1}", str, ex.Source);
                sbMessage.AppendLine();
                sbMessage.AppendFormat("{0} {1}", str, ex.StackTrace);
                sbMessage.AppendLine();
                sbMessage.AppendLine("----------------------------------");
                WriteLog(sbMessage.ToString(), logType);
            }
            catch (Exception)
            {

            }
        }
        public void WriteReadmeLog(List<string> ltMsg, LogType logType)
        {
            try
            {
                DateTime dtm = DateTime.Now;  //2014-09-15 16:42:18:5844
                string str = "[" + dtm.ToString("yyyy-MM-dd HH:mm:ss:") + dtm.Millisecond.ToString() + "] ";
                StringBuilder sbMessage = new StringBuilder();
                sbMessage.AppendLine("----------------------------------");
                // Every line gets the same write-time stamp; per-event times have to be inside the
                // messages themselves.
                foreach (string msg in ltMsg)
                {
                    sbMessage.AppendFormat("{0} {1}", str, msg);
                    sbMessage.AppendLine();
                }
                sbMessage.AppendLine("----------------------------------");
                WriteLog(sbMessage.ToString(), logType);
            }
            catch (Exception)
            {

            }
        }
        public void WriteReadmeLog(List<string> ltMsg, LogType logType, string LogFileName)
        {
            try
            {
                DateTime dtm = DateTime.Now;  //2014-09-15 16:42:18:5844
                string str = "[" + dtm.ToString("yyyy-MM-dd HH:mm:ss:") + dtm.Millisecond.ToString() + "] ";
                StringBuilder sbMessage = new StringBuilder();
                sbMessage.AppendLine("----------------------------------");
                foreach (string msg in ltMsg)
                {
                    sbMessage.AppendFormat("{0} {1}", str, msg);
                    sbMessage.AppendLine();
                }
                sbMessage.AppendLine("----------------------------------");
                WriteLog(sbMessage.ToString(), logType, LogFileName);
            }
            catch (Exception)
            {

            }
        }
    }
    public class FilesOperation
    {
        /// <summary>
        /// Static, so writes from all FilesOperation instances in the process are serialized.
        /// </summary>
        private static object lockHelper = new object();

        #region 文件创建公用方法

        /// <summary>
        /// 创建文件方法
        /// 文件名：字符串，保存的文件名称
        /// encoding 编码 "UTF-8"
        /// </summary>
        /// <returns></returns>
        public bool SaveFile(string path, string fileName, string content, string encoding = "UTF-8")
        {
            try
            {
                Boolean saveSign = false;
                lock (lockHelper)
                {
                    try
                    {
                        CreateDirectory(path);
                        // Append mode creates the file if it is missing and otherwise adds to its
                        // end.
                        using (System.IO.FileStream fs = new System.IO.FileStream(path + fileName, System.IO.FileMode.Append, System.IO.FileAccess.Write))
                        {
                            using (System.IO.StreamWriter writer = new System.IO.StreamWriter(fs, Encoding.GetEncoding(encoding)))
                            {
                                writer.Write(content);
                            }
                        }
                        saveSign = true;
                    }
                    catch
                    {
                        
                    }
                    finally
                    {
                       
                    }
                } 
                // Returns true only when the directory step and the write both completed.
                return saveSign; 
            }
            catch (Exception)
            {
                return false;
            }

        }

        /// <summary>
        /// 创建文件夹方法
        /// </summary>
        /// <returns></returns>
        public bool CreateDirectory(string path)
        {
            try
            {              

                //判断文件夹不存在，则创建
                if (!System.IO.Directory.Exists(path))
                {
                    System.IO.Directory.CreateDirectory(path);
                }
                else
                {
                    return false;
                }
                return true;
            }
            catch (Exception)
            {
                return false;
            }

        }
        #endregion 文件创建公用方法
    }
}
