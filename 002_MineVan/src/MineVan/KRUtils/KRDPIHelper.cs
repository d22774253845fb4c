/*
 * Returns the horizontal DPI of the screen device context, or 96 if reading it throws.
 */
using System;
using System.Windows.Forms;

namespace MineVan.KRUtils
{
    /// <summary>
    /// dpi工具类
    /// </summary>
    public class KRDPIHelper
    {
        /// <summary>
        /// 记录器
        /// </summary>
        private static readonly KRLogModule.KRLogger _logger = KRLogModule.KRLog.Factory.CreateLogger<KRDPIHelper>();

        /// <summary>
        /// 获取主屏幕的dpi
        /// </summary>
        /// <returns>dpi</returns>
        public static float GetPrimaryScreenDpi()
        {
            try
            {
                var primaryScreen =  System.Windows.Forms.Screen.PrimaryScreen;
                // Graphics.FromHwnd with IntPtr.Zero gives a graphics object for the whole screen.
                // The using block disposes it after DpiX has been read for the return value.
                using (System.Drawing.Graphics graphics = System.Drawing.Graphics.FromHwnd(IntPtr.Zero))
                {
                    return graphics.DpiX;
                }
            }
            catch (Exception ex)
            {
                _logger.LogError("GetPrimaryScreenDpi exception:" + ex);
            }
            // Reached only after an exception. 96 is the Windows baseline DPI, so a caller that
            // scales by dpi / 96 gets a factor of 1.
            return 96f;
        }
    }
}
