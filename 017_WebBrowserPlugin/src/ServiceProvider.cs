/*
 * Asks an object for a service through its IServiceProvider cast, using the requested interface id
 * as both service id and interface id; returns null for null input or when anything throws.
 */
using mshtml;
using System;
using System.Runtime.InteropServices;

namespace WebBrowserPlugin
{
    public class ServiceProvider
    {
        public static object QueryService(object obj, ref Guid riid)
        {
            object result;
            try
            {
                object service = null;
                if (obj == null)
                    return service;
                // The service asked for is the one of the interface asked for (riid).
                var serviceProvider = (IServiceProvider)obj;
                // The copy gives the service id its own variable, since riid also goes by
                // reference as the interface id.
                var guid = riid;
                serviceProvider.QueryService(ref guid, ref riid, out service);
                result = service;
            }
            catch (Exception ex)
            {
                Console.WriteLine(ex.ToString());
                result = null;
            }

            return result;
        }
    }
}
