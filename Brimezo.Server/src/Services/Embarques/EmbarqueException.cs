/*
 * Exception for shipment operations that carries an integer status alongside its message.
 */
namespace Brimezo.Server.Services.Embarques;

public class EmbarqueException : Exception
{
    public int Status { get; }

    public EmbarqueException(int status, string message) : base(message)
    {
        Status = status;
    }
}
