/*
 * Loads the classification tables from text files and scores payload text against them. The
 * constructor reads FileType.txt into an extension-to-index table and Protocol.txt into the
 * protocol name list plus a final catch-all slot. It also reads each Protocol/<name>.protocol into
 * keyword weight vectors and each ProSim/<name>.Sim into predecessor-keyword pairs. Calculate
 * splits the first 50 or 90 characters of a payload into tokens, sums the weight vectors of known
 * tokens, adds a bonus when a predecessor is later followed by its expected word, and spots a file
 * extension after a transfer command. Load failures are caught and offered to ETEvent.
 */
using System;
using System.Text;
using System.IO;
using System.Collections;
using System.ComponentModel.Design.Serialization;

namespace ETReporterClient
{
    /// <summary>
    /// Carries one message string for the ETEvent delegates of both classes.
    /// </summary>
    public class ETEventArgs : EventArgs
    {
        public string message = "";
        public ETEventArgs(string msg)
        {
            message = msg;
        }
        /// <summary>
        /// Appends "timestamp|message" to Log.txt in the working directory. Any failure is
        /// swallowed, and the writer is closed whenever it was opened.
        /// </summary>
        public void Log()
        {
            //将日志写到本地
            StreamWriter res = null;
            try
            {
                 res = new StreamWriter("Log.txt", true);
                 res.WriteLine(DateTime.Now.ToString() + "|" + this.message);
            }
            catch
            {
            }
            if (res != null)
                res.Close();
        }
    }
    /// <summary>
    /// 权值算法类,包括协议先验权值,协议匹配矩阵
    /// </summary>
    public class WeightEstimate
    {
        /// <summary>
        /// Protocol names by index. The last slot is the catch-all, renamed Others at the end of
        /// the constructor, and Analyzer and Sort read names from this array by index.
        /// </summary>
        public string[] m_ProtocolType;
        //文件类型数组
        public string[] m_FileType;
        /// <summary>
        /// 协议匹配矩阵,K通路内连接，其他都是并集
        /// </summary>
        private Hashtable m_ProtocolParallel;
        /// <summary>
        /// Equals m_ProtocolType.Length after construction, catch-all included; weight vectors and
        /// proWeight use this length.
        /// </summary>
        public int m_ProtocolCount;
        
        /// <summary>
        /// Number of lines read from FileType.txt plus one for the catch-all.
        /// </summary>
        public int m_FileTypeCount;
        /// <summary>
        /// Maps the uppercased first three characters of each FileType.txt line to its line index
        /// as a byte.
        /// </summary>
        private Hashtable m_FileExt;
        /// <summary>
        /// 文件传输命令集合
        /// </summary>
        private Hashtable m_FileTransCmd;
        public delegate void ETEventHandler(ETEventArgs e);
        /// <summary>
        /// 事件函数
        /// </summary>
        public event ETEventHandler ETEvent;
        /// <summary>
        /// 保持权值占比协议的前趋命令
        /// </summary>
        private Hashtable m_PreWord;
        /// <summary>
        /// 构造协议权值计算函数
        /// </summary>
        public WeightEstimate()
        {
            //文件类型树的初始化
            FileExtTree();
            //文件传输命令初始化
            FileTransCommand();
            
            // Keyword lookups ignore case, although Calculate uppercases its text anyway.
            m_ProtocolParallel = new Hashtable(StringComparer.InvariantCultureIgnoreCase);
            m_PreWord = new Hashtable(StringComparer.InvariantCultureIgnoreCase);
            ETEventArgs e;
            //读取配置文件
            try
            {
                // The first line is the number of named protocols and the next lines are their
                // names; a missing name line leaves a null name. An empty file, or a failure to
                // read or parse, leaves only the catch-all slot, e.g. an unparsable count gives a
                // one-element array.
                StreamReader fr = new StreamReader("Protocol.txt");
                string s;
                s = fr.ReadLine();
                if (s != null)
                {
                    //读取协议数量
                    m_ProtocolCount = int.Parse(s);
                }
                //协议数量+1,在最后防止非自定义协议
                m_ProtocolCount++;
                //初始化协议类型数组
                m_ProtocolType = new string[m_ProtocolCount];

                //读取协议和文件名称
                for (int i = 0; i < m_ProtocolCount - 1; i++)
                {
                    m_ProtocolType[i] = fr.ReadLine();

                }
                //最后添加非自定义协议
                m_ProtocolType[m_ProtocolType.Length - 1] = "Other";
                
                
            }
            catch (Exception)
            {
                //只保留非自定义协议
                m_ProtocolType = new string[1];
                e = new ETEventArgs("配置初始化信息读取失败...");
                if (ETEvent != null)
                    ETEvent(e);
            }
            // Re-synced to the array length because the failure path never updates the count.
            m_ProtocolCount = m_ProtocolType.Length;

            //读取匹配关系和前趋命令
            for (int i = 0; i < m_ProtocolCount - 1; i++)
            {
                // Each line is "keyword weight". A keyword's vector is created once with
                // m_ProtocolCount zeros, and each protocol file sets only its own slot; e.g. "USER
                // 1.5" in protocol 0's file and "USER 0.5" in protocol 2's give {1.5, 0, 0.5, ...,
                // 0}. A missing .protocol file is skipped without an event.
                try
                {
                    //文件不存在
                    if (!File.Exists("Protocol/" + m_ProtocolType[i] + ".protocol"))
                        continue;
                    StreamReader fr = new StreamReader("Protocol/" + m_ProtocolType[i] + ".protocol");

                    string s = null;
                    string[] ss;
                    //逐行读取关键字和权值
                    while ((s = fr.ReadLine()) != null)
                    {
                        ss = s.Split(' ');
                        //如果关键字不存在
                        if (!m_ProtocolParallel.ContainsKey(ss[0]))
                        {
                            ArrayList als = new ArrayList(m_ProtocolCount);
                            for (int j = 0; j < m_ProtocolCount; j++)
                            {
                                als.Add(0.0);
                            }
                            als[i] = double.Parse(ss[1]);
                            m_ProtocolParallel.Add(ss[0], als);
                        }
                        //如果存在了，那么尝试加入匹配的权值
                        else
                        {
                            ((ArrayList)m_ProtocolParallel[ss[0]])[i] = double.Parse(ss[1]);
                        }


                    }
                    fr.Close();
                    //读取预测命令格式
                    fr = new StreamReader("ProSim/" + m_ProtocolType[i] + ".Sim");
                    while ((s = fr.ReadLine()) != null)
                    {
                        ss = s.Split(' ');
                        if (ss.Length < 2)
                        {
                            continue;
                        }
                        else
                        {
                            m_PreWord.Add(ss[0], new NextKey(ss[1], i));
                        }
                    }
                    fr.Close();
                }
                catch (Exception)
                {
                    e = new ETEventArgs("配置初始化信息读取失败...");
                    if (ETEvent != null)
                        ETEvent(e);
                }
            }
            //最后一项为非自定义协议
            m_ProtocolType[m_ProtocolType.Length - 1] = "Others";
        }
        /// <summary>
        /// 初始化文件类型hash表
        /// </summary>
        private void FileExtTree()
        {
            // A line shorter than three characters or a repeated extension throws and ends the
            // read; entries read before that are kept.
            m_FileExt = new Hashtable();
            byte i=0;
            StreamReader fr = null;
            ETEventArgs e;
            try
            {
                fr = new StreamReader("FileType.txt");

                string s;

                while ((s = fr.ReadLine()) != null)
                {
                    m_FileExt.Add(s.Substring(0, 3).ToUpper(), i);
                    i++;
                }

            }
            catch
            {
                e = new ETEventArgs("配置初始化信息读取失败...");
                if (ETEvent != null)
                    ETEvent(e);
            }
            //类型数量
            m_FileTypeCount = i + 1;
            // Indexes 0..i-1 come from the table and the last one is the catch-all; e.g. lines
            // "mp3" and "zip" give MP3=0, ZIP=1, count 3 and names {MP3, ZIP, Others}.
            m_FileType = new string[m_FileTypeCount];
            foreach (DictionaryEntry d in m_FileExt)
            {
                m_FileType[(byte)d.Value] = (string)d.Key;
            }
            if (fr != null)
                fr.Close();
            m_FileType[m_FileType.Length-1] = "Others";

        }
        /// <summary>
        /// 初始化文件传输命令集合
        /// </summary>
        private void FileTransCommand()
        {
            // Only key presence matters: a token equal to one of these flags a possible file
            // transfer in Calculate.
            m_FileTransCmd = new Hashtable();
            m_FileTransCmd.Add("RETR", null);
            m_FileTransCmd.Add("STOR", null);
            m_FileTransCmd.Add("GET", null);
            m_FileTransCmd.Add("POST", null);
        }
        /// <summary>
        /// 前趋命令结构的元组
        /// </summary>
        private struct NextKey
        {
            /// <summary>
            /// The word expected to follow a predecessor keyword, and the protocol index that gets
            /// the bonus when it does.
            /// </summary>
            public string KeyWord;
            public int ProtocolType;

            public NextKey(string key, int type)
            {
                this.KeyWord = key;
                this.ProtocolType = type;
            }
        }
        /// <summary>
        /// 计算家族关系矩阵,协议权值算法，利用自定义格式权值形成概率分布
        /// </summary>
        /// <param name="data">数据</param>
        /// <param name="hasHeader">数据包是否带有IP和TCP头</param>
        /// <param name="proWeight">协议权值向量</param>
        /// <param name="fileType">文件类型</param>
        public bool Calculate(ref byte[] data, bool hasHeader, ref double[] proWeight, ref byte fileType)
        {
            // fileType is reset to 255 (unknown) on each call. With a header, up to 90 bytes after
            // the 40-byte IP and TCP headers are read; without one, up to the first 50 bytes of
            // the buffer. ASCII decoding turns bytes above 127 into '?'.
            fileType = 255;
            string str = "";
            if (hasHeader)
                str = System.Text.Encoding.ASCII.GetString(data, 40, Math.Max(0, Math.Min(data.Length - 40, 90))).ToUpper();
            else
                str = System.Text.Encoding.ASCII.GetString(data, 0, ((data.Length < 50) ? (data.Length) : 50)).ToUpper();

            //prtl 数组
            for (int i = 0; i < m_ProtocolCount; i++)
            {
                // proWeight holds only this call's score; Analyzer does the accumulating.
                proWeight[i] = 0;
            }

            char[] tmpstr = new char[Math.Max(str.Length, 50)];
            NextKey t = new NextKey();
            ArrayList al = null;
            bool fileT = false;
            //如果data中有关键字,就表明这个包是协议类型
            //否则根据概率继续判断
            int count = 0;
            int preword = -1;
            int strlen = str.Length;
            bool isGet=false;
            // Tokenizer: a letter starts a word that continues through '@' and A-Z, and a digit
            // starts a digit run. A single punctuation mark, ':' or '@' is a one-character token.
            // The inner loops step j back on the first non-matching character so the outer j++
            // lands on it.
            for (int j = 0; j < strlen; j++)
            {
                // tmpstr is cleared up to the previous token's length before each new token.
                Array.Clear(tmpstr, 0, count);
                count = 0;
                //命令都是大写的
                if (('A' <= str[j]) && ('Z' >= str[j]))
                {
                    tmpstr[count] = str[j];
                    count++;
                    j++;
                    for (; j < strlen; j++)
                    {
                        //命令都是大写的
                        if (('@' <= str[j]) && ('Z' >= str[j]))
                        {
                            tmpstr[count] = str[j];
                            count++;
                        }
                        else
                        {
                            j--;
                            break;//当前单词完成
                        }
                    }

                }
                else if (('0' <= str[j]) && ('9' >= str[j]))
                {
                    tmpstr[count] = str[j];
                    count++;
                    j++;
                    for (; j < strlen; j++)
                    {
                        if (('0' <= str[j]) && ('9' >= str[j]))
                        {
                            tmpstr[count] = str[j];
                            count++;
                        }
                        else
                        {
                            j--;
                            break;//当前单词完成
                        }
                    }
                }
                else if ((str[j] > ' ' && str[j] < '0') || str[j] == ':' || str[j] == '@')
                {
                    tmpstr[count] = str[j];
                    count++;
                    //下一个字符如果是".",那么文件类型初步确认
                    if (fileT && str[j] == '.')
                    {
                        //之前已经传入了文件格式,且.后只有三个字母
                        if (strlen > j + 4)
                        {
                            // After a transfer command, a '.' followed by exactly three letters is
                            // looked up; e.g. "GET /A.HTM HTTP" takes "HTM" because the next
                            // character is a space. On a match j skips those letters and fileT is
                            // cleared. A dot with fewer than four characters after it is not
                            // checked.
                            if (str[j + 4] >= '@' && str[j + 4] <= 'Z')
                                continue;
                            string n = str.Substring(j + 1, 3);
                            if (m_FileExt.ContainsKey(n))
                            {

                                fileType = (byte)m_FileExt[n];
                                fileT = false;

                                j=j+3;
                            }
                        }
                    }
                }
                else// 否则就是非法的
                {
                    //如果输入的是Get或其相同方法的请求和完成
                    if (j == 0 && str[j] == 0x02)
                    {
                        tmpstr[count] = str[j];
                        count++;
                        j++;
                        if (j < strlen && str[j] == 0x04)
                        {
                            tmpstr[count] = str[j];
                            count++;
                        }
                        else
                        {
                            j--;
                            continue;
                        }
                        j++;
                        if (j < strlen && str[j] == 0x05)
                        {
                            tmpstr[count] = str[j];
                            count++;
                        }
                        else
                        {
                            j--;
                            continue;
                        }
                        j++;
                        if (j < strlen && str[j] == 0x3F)
                        {
                            tmpstr[count] = str[j];
                            count++;
                        }
                        else
                        {
                            j--;
                            continue;
                        }
                    }
                }
                if (count > 0)
                {

                    string strtmp = new string(tmpstr, 0, count);
                    //如果是文件传输,模糊初步判断,当遇到GET等方法时,因为文本包含文件传输，那么将这个标志设置为真
                    if (!fileT && m_FileTransCmd.ContainsKey(strtmp))
                    {
                        if (strtmp.CompareTo("GET") == 0)
                        {
                            isGet = true;
                        }
                        fileT = true;
                    }
                    // A known token adds its whole weight vector to proWeight.
                    al = (ArrayList)m_ProtocolParallel[strtmp];
                    //存在协议类型
                    if (al != null)
                    {
                        //系数不定
                        for (int i = 0; i < m_ProtocolCount; i++)
                        {
                            //传送权值,叠加，防止一次性的权值传送
                            proWeight[i] = proWeight[i] + (double)al[i];
                        }
                    }
                    //如果遇到前趋关键字,那么设置一个标志,下一个报文权值加2
                    if (preword != -1 && t.KeyWord.CompareTo(strtmp) == 0)
                    {
                        // A token listed in m_PreWord arms its protocol. If a later token equals
                        // the armed follower, that protocol gets +2.0 and the rule disarms; tokens
                        // in between do not disarm it, but another predecessor token replaces it.
                        // E.g. with "USER PASS" for protocol 3, "USER X PASS" adds 2.0 to slot 3.
                        proWeight[preword] += 2.0;
                        preword = -1;
                    }
                    //如果这个单词是预测协议关键字,那么保存这个协议类型
                    else if (m_PreWord.ContainsKey(strtmp))
                    {
                        t = (NextKey)m_PreWord[strtmp];
                        preword = t.ProtocolType;
                    }
                }
            }
            //最后判断假设猜中
            if (fileT && isGet && m_FileExt.ContainsKey("HTM"))
            {
                // If GET was seen but no extension matched, the file type falls back to HTM when
                // FileType.txt lists it.
                fileType = (byte)m_FileExt["HTM"];
            }
            // The return value is always false; results come only through proWeight and fileType.
            return false;
        }
    }

    /// <summary>
    /// TCP端口
    /// </summary>
    public struct MIB_TCPROW
    {
        /// <summary>
        /// The field order matches the Windows MIB_TCPROW layout: state, local address, local port,
        /// remote address and remote port, each a 32-bit value.
        /// </summary>
        public UInt32 dwState;
        public UInt32 dwLocalAddr;
        public UInt32 dwLocalPort;
        public UInt32 dwRemoteAddr;
        public UInt32 dwRemotePort;
    }
}
