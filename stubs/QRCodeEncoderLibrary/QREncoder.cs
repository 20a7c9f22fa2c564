/*
 * Stand-in for the QRCodeEncoderLibrary package (not served here). GenerarTickets only creates a
 * QREncoder (new QREncoder()) and calls nothing on it, so the type holds no members; the server's
 * QR images are made with QRCoder, which is served.
 */
namespace QRCodeEncoderLibrary
{
    public class QREncoder
    {
    }
}
