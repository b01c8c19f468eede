/*
 * Exception type that passes a message, and optionally an inner exception, straight to Exception.
 */
using System;

namespace CacheServer
{
	public class CacheServerException : Exception
	{
		public CacheServerException (string message) : base (message) {}
		
		public CacheServerException (string message, Exception innerException) : base (message, innerException) {}
	}
}
