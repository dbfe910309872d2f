/*
 * Holds application-wide state in static fields reached through paired set/get methods and a few
 * properties. This covers database connection details, store identity, login and socket flags,
 * form references, display scale and socket compression settings. Nothing is synchronized, and
 * values are also read from background threads; for example, Update's worker reads the store id
 * and the MainNew reference. Values live only in memory for the life of the process, and until a
 * setter runs, readers get the initial values declared here.
 */
using System;
using System.Diagnostics;
using System.Windows.Forms;

namespace StoreManager
{
    class Global
    {

        
        //系统类型0--标准版  1--双控
        public static string SYSTYPE = "6";

        //超时时间
        public static int TIMEOUT = 30000;
        /// <summary>
        /// These public fields can be written directly by any code, unlike the private fields
        /// behind the accessors.
        /// </summary>
        public static bool IS_EXCHANGE = true;
        public static int UPDATE_DRUGINFO_TIMEOUT = 180000;
        //服务器的字符集
        public static string CHARACTER_SET_ERPDB = "";

        /// <summary>
        /// Fields without an initializer start at the type default: false for isConnDb and null for
        /// the strings. So getSqlConnString, getDomain, getPhone and getDrugStoreName return null
        /// until they are set.
        /// </summary>
        private static bool isConnDb;
        private static string drugStoreName;
        private static string phone;
        private static string sqlConnString;
        private static string domain;

        //当前程序的文件版本
        private static string currentVersion = "";

        /// <summary>
        /// Reads the executable's file version once and caches it. If FileVersion comes back null
        /// or empty, the lookup is repeated on the next access.
        /// </summary>
        public static string CurrentVersion
        {
            get {
                if (string.IsNullOrEmpty(currentVersion))
                {
                    currentVersion = FileVersionInfo.GetVersionInfo(Application.ExecutablePath).FileVersion;
                }
                return currentVersion; }
        }
        //当前药店的ID
        private static int drugStoreId = 0;

        private static bool isLogin = false;

        //系统类型为0时 用于查询医疗令的sql
        private static string ysbOrderSql = "";

        /*
        * 是否显示主设置窗体
       */
        private static bool isMainSettingFormShow = false;

        //是否是第一个主窗体 用于控制主窗体的显示隐藏
        private static bool isSelfStarting = true;

        
        //是否显示当前显示主窗体
        private static bool isMainFormShow = false;

        //当前数据连接或选择的数据库名称
        private static string db = "POS_Ypgl_V8";
        //当前数据连接密码
        private static string pw = "";

        //mainform窗体的指针
        private static Main main = null;
        //mainform窗体的指针
        private static MainNew Newmain = null;
        //是否与服务器Socket连接
        private static bool isConnSocket = false;

        //保存存在多门店的数据库名称
        private static System.Collections.ArrayList BDDbName = new System.Collections.ArrayList();
        //用户的token
        private static string token = "";
        //是否第一次进来采集
        private static bool isFristSync = true;
        //是否来自于开机自启动
        private static bool isFromSelfStart = false;
        //通过URL地址传递进来的QQ号
        //与后台配置一个网站  会传递QQ号 保存用于上传药品
        private static string QQNum = "";
        //保存坐标的缩放比
        private static float scaleX = 1;
        private static float scaleY = 1;

        //Socket收发数据 压缩开关
        private static bool isUseGzip = true;
        //超零开启压缩的长度
        private static int openGzipLen = 400;

        //socket异常错误 保存socket的异常信息
        private static string socketError = "";
        /// <summary>
        /// These properties store whatever is assigned, with no range check on OpenGzipLen.
        /// </summary>
        public static bool IsUseGzip
        {
            set { isUseGzip = value; }
            get { return Global.isUseGzip; }
        }
        //socket异常错误 保存socket的异常信息
        public static string SocketError
        {
            set { socketError = value; }
            get { return Global.socketError; }
        }
        public static int OpenGzipLen
        {
            set { openGzipLen = value; }
            get { return Global.openGzipLen; }
        }
        /// <summary>
        /// Both scale factors start at 1, and the setters accept any value without checks.
        /// </summary>
        public static void setScaleX(float x)
        {
            scaleX = x;
        }

        public static float getScaleX()
        {
            return scaleX;
        }

        public static void setScaleY(float y)
        {
            scaleY = y;
        }

        public static void setQQnum(String qq)
        {
            QQNum = qq;
        }

        public static String getQQnum()
        {
            return QQNum;
        }

        public static float getScaleY()
        {
            return scaleY;
        }

        /// <summary>
        /// Stores the caller's list reference, not a copy, so later changes the caller makes to
        /// that list show up through getBDDbName.
        /// </summary>
        public static void setBDDbName(System.Collections.ArrayList storeName)
        {
            BDDbName = storeName;
        }

        /// <summary>
        /// Returns the shared list itself; callers that modify it change the global state.
        /// </summary>
        public static System.Collections.ArrayList getBDDbName()
        {
            return BDDbName;
        }

        /// <summary>
        /// Form references start null; callers such as Update test getNewMain() for null before
        /// touching it.
        /// </summary>
        public static void setMain(Main newMain)
        {
            main = newMain;
        }

        public static Main getMain()
        {
            return main;
        }

        public static void setNewMain(MainNew newMain)
        { 
            Newmain = newMain;
        }

        public static MainNew getNewMain()
        {
            return Newmain;
        }

        /// <summary>
        /// The database name keeps the value declared above until setDb replaces it.
        /// </summary>
        public static void setDb(string dbName)
        {
            db = dbName;
        }

        public static string getDb()
        {
            return db;
        }

        public static void setPW(string password)
        {
            pw = password;
        }

        public static string getPW()
        {
            return pw;
        }

        public static void setIsMainFormShow(bool flag)
        {
            isMainFormShow = flag;
        }

        public static bool getIsMainFormShow()
        {
            return isMainFormShow;
        }

        /// <summary>
        /// Starts true; nothing in this class resets it except this setter.
        /// </summary>
        public static void setIsSelfStarting(bool flag)
        {
            isSelfStarting = flag;
        }

        public static bool getIsSelfStarting()
        {
            return isSelfStarting;
        }

        /// <summary>
        /// Update checks whether this domain contains 'test' to choose which download location to
        /// use.
        /// </summary>
        public static void setDomain(string domainName)
        {
            domain = domainName;
        }

        public static string getDomain()
        {
            return domain;
        }

        public static void setIsMainSettingFormShow(bool flag)
        {
            isMainSettingFormShow = flag;
        }

        public static bool getIsMainSettingFormShow()
        {
            return isMainSettingFormShow;
        }

        /// <summary>
        /// The connection string is stored as given, without validation.
        /// </summary>
        public static void setSqlConnString(string connString)
        {
            sqlConnString = connString;
        }

        public static string getSqlConnString()
        {
            return sqlConnString;
        }

        public static void setIsConnDb(bool isCnDb)
        {
            isConnDb = isCnDb;
        }

        public static bool getIsConnDb()
        {
            return isConnDb;
        }

        /// <summary>
        /// drugStoreId stays 0 until set; Update's worker treats 0 as not yet known and polls again
        /// later.
        /// </summary>
        public static void setDrugStoreID(int storeId)
        {
            drugStoreId = storeId;
        }

        public static int getDrugStoreID()
        {
            return drugStoreId;
        }

        public static void setDrugStoreName(string storeName)
        {
            drugStoreName = storeName;
        }

        public static string getDrugStoreName()
        {
            return drugStoreName;
        }

        public static void setPhone(string phoneNum)
        {
            phone = phoneNum;
        }

        public static string getPhone()
        {
            return phone;
        }

        public static void setYsbOrderSql(string ysbSql)
        {
            ysbOrderSql = ysbSql;
        }

        public static string getYsbOrderSql()
        {
            return ysbOrderSql;
        }

        /*
        * 判断是否需要登录
       */
        public static void setIsLogin(bool login)
        {
            // Only stores the flag; no login happens here.
            isLogin = login;
        }

        public static bool getIsLogin()
        {
            return isLogin;
        }
        

        /*
        * 设置与服务器Socket连接开关
       */
        public static void setIsConnSocket(bool isConn)
        {
            // Only records the flag; it does not open or close any connection.
            isConnSocket = isConn;
        }

        public static bool getIsConnSocket()
        {
            return isConnSocket;
        }

        /*
        * 设置用户的TOKEN
        */
        public static void setToken(string userToken)
        {
            token = userToken;
        }
        public static string getToken()
        {
            return token;
        }

        /*
         * 设置是否第一次进来
         */
        public static void setIsFristSync(bool isfrist)
        {
            // Starts true; this setter is the only way within the class to clear it.
            isFristSync = isfrist;
        }
        public static bool getIsFristSync()
        {
            return isFristSync;
        }

        /*
        * 设置是否来自于开机自启动
        */
        public static void setIsFromSelfStart(bool flag)
        {
            // Records whether the run began from self-start; nothing in this class acts on it.
            isFromSelfStart = flag;
        }

        public static bool getIsFromSelfStart()
        {
            return isFromSelfStart;
        }
    }
}
