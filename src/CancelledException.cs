/*
 * An exception type with no message or data of its own.
 */
using System;
namespace java_launcher_wpf
{
    public class CancelledException : Exception
    {
        public CancelledException(){ }
    }	
}
