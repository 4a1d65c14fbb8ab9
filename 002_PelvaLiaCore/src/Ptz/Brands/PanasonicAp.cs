/*
 * A credentials record, and an HTTP response whose bytes decode as UTF-8 and whose 2xx status
 * means success.
 */
using System.Text;

namespace PelvaLia.Core.Ptz.Brands;

public sealed record CameraCredentials(string User, string Password);

public sealed record CameraHttpResponse(int Status, byte[] Data)
{
    public string Text => Encoding.UTF8.GetString(Data);
    public bool IsSuccess => Status is >= 200 and < 300;
}
