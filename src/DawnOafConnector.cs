/*
 * Connects to other local processes through OafConnector on the "Dawn" log channel, initialising
 * on construction and destroying the connection on dispose.
 */
using System;

using Daybreak.IPC;

namespace Dawn
{
    class DawnOafConnector : OafConnector, IDisposable
    {
        protected override string LogChannel => "Dawn";

        public DawnOafConnector()
            : base()
        {
            this.Init(null);
        }

        public void Dispose()
        {
            Destroy();
        }
    }
}
