/*
 * Parameters read from JSON: the optional interface administration id.
 */
using System;

namespace CYVIVEX.Json
{
    public class ServiceParameter
    {
        public Guid? InterfaceAdmin
        {
            get; set;
        }
    }
}
