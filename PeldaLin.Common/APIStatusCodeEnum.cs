namespace PeldaLin.Common
{
    /// <summary>
    /// Values follow HTTP status numbers so they can be sent as the response status.
    /// </summary>
    public enum APIStatusCodeEnum
    {
        // 2xx Sucess
        Ok = 200,
        NoContent = 204,

        // 3xx Redirection
        Maintenance = 303,
        NoChange = 304,

        // 4xx Client Error
        UserNotFound = 401,
        UpdateApp = 426
    }
}
