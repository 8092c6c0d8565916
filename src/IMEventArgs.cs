/*
 * Carries one payload object of any type and an optional type string in an EventArgs subclass;
 * Type stays empty unless the two-argument constructor sets it.
 */
using System;

namespace dravaza.sdk.win
{
    public class IMEventArgs : EventArgs
    {
        private object data;
        private string type = "";
        public IMEventArgs(object message)
        {
            this.data = message;
        }

       

        public IMEventArgs(object message,string vtype)
        {
            this.data = message;
            this.type = vtype;
        }

        public object EventData
        {
            get
            {
                return this.data;
            }
        }

        public string Type
        {
            get { return this.type; }
        }
    }
}
