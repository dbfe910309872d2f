using System.Windows.Forms;

namespace StoreManager
{
    /// <summary>
    /// 旧版主窗体 只由Global保存
    /// </summary>
    class Main : Form
    {
    }
}
