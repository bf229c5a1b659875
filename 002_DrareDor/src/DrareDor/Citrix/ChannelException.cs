/*
 * An exception that carries only a caller-supplied message and adds no data of its own.
 */
using System;

namespace DrareDor.Citrix
{
	public class ChannelException : Exception
	{
		public ChannelException(string msg) : base(msg)
		{

		}
	}
}
