/*
 * Turns text into the PNG bytes of a QR code using QRCoder, with medium error correction and a
 * quiet zone drawn around it; pixelsPerModule sets how many pixels each module spans, so larger
 * values give a bigger image.
 */
using QRCoder;

namespace SslVpnClient.Helpers
{
    /// <summary>
    /// 将文本编码为 QR PNG（纯 managed，跨平台）。
    /// </summary>
    public static class QrPngEncoder
    {
        /// <summary>按每模块 <paramref name="pixelsPerModule"/> 像素生成带静区的 PNG。</summary>
        public static byte[] Encode(string text, int pixelsPerModule = 8)
        {
            using var gen = new QRCodeGenerator();
            using var data = gen.CreateQrCode(text, QRCodeGenerator.ECCLevel.M);
            using var png = new PngByteQRCode(data);
            return png.GetGraphic(pixelsPerModule, drawQuietZones: true);
        }
    }
}
