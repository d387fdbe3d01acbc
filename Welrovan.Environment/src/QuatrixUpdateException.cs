/*
 * Defines an exception for update failures that carries a numeric code alongside its message, with
 * the update-specific codes declared as constants.
 */
using System;
using Welrovan.Quatrix;

namespace Welrovan.Environment
{
	#region Exceptions

	public class QuatrixUpdateException : QuatrixException
	{
		/// <summary>
		/// The codes run consecutively from 0x4000 to 0x4008 and are visible within this assembly
		/// and to subclasses.
		/// </summary>
		protected internal const int UNEXPECTED_SERVER_RESPONSE = 0x4000;
		protected internal const int RESPONCE_STREAM_NOT_READABLE = 0x4001;
		protected internal const int EMPTY_RESPONSE = 0x4002;
		protected internal const int RESPONSE_DOESNT_CONTAINE_URL = 0x4003;
		protected internal const int INVALID_UPDATE_URI = 0x4004;
		protected internal const int URL_DOESNT_CONTAINE_UPDATE_VERSION = 0x4005;
		protected internal const int UPDATE_FILE_DOESNT_EXISTS = 0x4006;
		protected internal const int INSTALL_ERROR = 0x4007;
		protected internal const int CANT_FIND_UPDATE_URI = 0x4008;

		/// <summary>
		/// Passes the message and code unchanged to the base exception.
		/// </summary>
		public QuatrixUpdateException (string message, int code) : base (message, code) 
				{
				}
	}

	#endregion
}
