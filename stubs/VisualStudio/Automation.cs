// Stand-in for Visual Studio's automation objects: one proxy class answers the EnvDTE interfaces
// that the add-in calls, instead of implementing them member by member.
using System;
using System.Collections.Generic;
using System.Runtime.Remoting;
using System.Runtime.Remoting.Messaging;
using System.Runtime.Remoting.Proxies;

namespace VisualStudio
{
    /// <summary>
    /// Answers the properties and methods of one or more interfaces by name, from the values that
    /// it is given: a value is returned as it is, a function is called with the call's arguments.
    /// Any other member throws.
    /// </summary>
    public class Automation : RealProxy, IRemotingTypeInfo
    {
        private Type[] Types;

        private Dictionary<string, object> Members;

        private Automation(Dictionary<string, object> members, Type[] types) : base(types[0])
        {
            this.Members = members;
            this.Types = types;
        }

        /// <summary>
        /// Makes an object that casts to each of types and answers the members named.
        /// </summary>
        public static object Create(Dictionary<string, object> members, params Type[] types)
        {
            return new Automation(members, types).GetTransparentProxy();
        }

        public override IMessage Invoke(IMessage message)
        {
            IMethodCallMessage call = (IMethodCallMessage)message;
            string name = call.MethodName.StartsWith("get_") ? call.MethodName.Substring(4) : call.MethodName;
            object member;
            if (!this.Members.TryGetValue(name, out member))
            {
                return new ReturnMessage(new NotImplementedException(this.Types[0].Name + "." + name), call);
            }
            try
            {
                Func<object[], object> method = member as Func<object[], object>;
                object result = method != null ? method(call.Args) : member;
                return new ReturnMessage(result, call.Args, call.ArgCount, call.LogicalCallContext, call);
            }
            catch (Exception ex)
            {
                return new ReturnMessage(ex, call);
            }
        }

        public string TypeName
        {
            get { return this.Types[0].FullName; }
            set { }
        }

        public bool CanCastTo(Type fromType, object o)
        {
            foreach (Type type in this.Types)
            {
                if (fromType.IsAssignableFrom(type))
                {
                    return true;
                }
            }
            return false;
        }
    }
}
