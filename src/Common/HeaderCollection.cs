/*
 * A list of WCF address headers with lookup by name and namespace.
 */
using System;
using System.Collections.Generic;
using System.Xml.Serialization;
using System.ServiceModel.Channels;

namespace MinoTia.WSEventing.Common
{
    public class HeaderCollection : List<AddressHeader>
    {
        /// <summary>
        /// A linear scan returns the first header whose name and namespace both match with
        /// case-sensitive string equality; on a miss it throws or returns null, depending on
        /// throwex.
        /// </summary>
        public AddressHeader Find(string name, string ns, bool throwex)
        {
            if (name == null)
                throw new ArgumentNullException("name");
            if (ns == null)
                throw new ArgumentNullException("ns");

            for (int i = 0; i < Count; i++)
            {
                AddressHeader header = this[i];
                if (header.Name == name && header.Namespace == ns)
                {
                    return header;
                }
            }

            if (throwex)
                throw new Exception(string.Format("The header name={0}, ns={1} doesn't exist", name, ns));
            else
                return null;
        }

        /// <summary>
        /// With throwex false, a missing header yields default(T), for example 0 for int, which
        /// looks the same as a stored zero.
        /// </summary>
        public T GetValue<T>(string name, string ns, bool throwex)
        {
            AddressHeader header = Find(name, ns, throwex);
            if (header != null)
                return header.GetValue<T>();
            else
                return default(T);
        }
    }
}
