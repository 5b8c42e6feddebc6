/*
 * Empty class marked with RunInstaller(true), whose type Tracer passes when it creates the
 * accessors tracer.
 */
using System.ComponentModel;

namespace Obrotro.GroupPolicy.Accessors
{
    [RunInstaller(true)]
    public class AccessorsTraceModule
    {
        public AccessorsTraceModule()
            : base()
        {
        }
    }
}
