/*
 * A Panel that paints through a back buffer and repaints fully whenever it is resized.
 */
using System.Security.Cryptography.X509Certificates;
using System.Drawing.Drawing2D;
using System.Windows.Forms;
using System.Net.Sockets;

class BufferedPanel : Panel
{
    public BufferedPanel()
    {
        DoubleBuffered = true;
        ResizeRedraw = true;
    }
}
