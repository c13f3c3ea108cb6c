/*
 * Exception that carries an APIStatusCodeEnum and takes its message from that code, plus a helper
 * that classes a raw integer status as an error.
 */
using System;

namespace PeldaLin.Common.Exceptions
{
    public class APIStatusException : Exception
    {
        public APIStatusException(APIStatusCodeEnum statusCode) : base(DetermineMessage(statusCode)) => StatusCode = statusCode;

        public APIStatusCodeEnum StatusCode { get; private set; }

        /// <summary>
        /// Any value other than 200 counts as an error, including 204 and 304; an integer that
        /// matches no member also compares unequal and returns true.
        /// </summary>
        public static bool IsError(int statusCode) => (APIStatusCodeEnum)statusCode != APIStatusCodeEnum.Ok;

        /// <summary>
        /// Ok, NoContent and NoChange have no case of their own and get the generic default
        /// message.
        /// </summary>
        private static string DetermineMessage(APIStatusCodeEnum statusCode)
        {
            switch (statusCode)
            {
                case APIStatusCodeEnum.UserNotFound:
                    return "User not found, please try again later.";
                case APIStatusCodeEnum.Maintenance:
                    return "The system is currently under mainenance and will be available again shortly.";
                case APIStatusCodeEnum.UpdateApp:
                    return "Please update the app to the latest verion";
                default:
                    return "An unknown error happened, please try again later";
            }
        }
    }
}
