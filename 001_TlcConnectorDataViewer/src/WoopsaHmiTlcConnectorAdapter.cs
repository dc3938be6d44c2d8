/*
 * Adapts a remote Woopsa model to WPF through the dynamic members of WoopsaHmiClientWpfAdapter,
 * turning errors raised during remote access into alarms instead of letting them propagate. Each
 * dynamic operation and WPF command call wraps the base implementation, and on an exception it
 * passes the message to ManagerException, which posts an alarm to AlarmManager.Instance and
 * reports success with a null result. The CreateAdapter override makes nested adapters of this
 * same type, so the handling covers the whole tree. The generic subclass fixes the remote model
 * type to T and sets IsSubscribed.
 */
using System;
using System.Dynamic;
using System.Net;
using Woopsa;
using WoopsaHmi;
using TlcConnectorApi;
using System.Collections.Specialized;
using Concept.Utils;

namespace TlcConnector.DataViewer
{
    public class WoopsaHmiTlcConnectorAdapter : WoopsaHmiClientWpfAdapter
    {
        /// <summary>
        /// Passes null for the converters and for the initial JSON values.
        /// </summary>
        public WoopsaHmiTlcConnectorAdapter(WoopsaHmiTlcConnectorAdapter parent, Type remoteModelType, WoopsaClient client, string basePath)
            : base(parent, remoteModelType, (WoopsaConverters)null, client, basePath, (WoopsaJsonData)null)
        {
        }

        public WoopsaHmiTlcConnectorAdapter(
            WoopsaHmiClientWpfAdapter parent,
            Type remoteModelType,
            TypeDescription resolvedCurrentTypeDescription,
            bool isListItem,
            TypeDescriptions typeDescriptions,
            WoopsaClient client, 
            string basePath)
            : base(parent, remoteModelType, resolvedCurrentTypeDescription, isListItem, typeDescriptions, client, basePath, null)
        {
        }

        /// <summary>
        /// Builds child adapters with the type-description constructor, so nested members get the
        /// same exception handling.
        /// </summary>
        protected override WoopsaHmiClientWpfAdapter CreateAdapter(
            WoopsaHmiClientWpfAdapter parent, 
            Type remoteModelType, 
            TypeDescription resolvedCurrentTypeDescription, 
            bool isListItem,
            TypeDescriptions typeDescriptions, 
            WoopsaClient client, 
            string basePath, 
            WoopsaJsonData initialValues)
        {
            return new WoopsaHmiTlcConnectorAdapter(
                parent, 
                remoteModelType, 
                resolvedCurrentTypeDescription, 
                isListItem, 
                typeDescriptions, 
                client, 
                basePath);
        }

        public override bool TryInvoke(InvokeBinder binder, object[] args, out object result)
        {
            try
            {
                return base.TryInvoke(binder, args, out result);
            }
            catch (Exception ex)
            {
                // The dynamic call then appears to succeed with a null result, so bound code sees
                // null rather than an exception.
                return ManagerException(out result, ex.Message);
            }
        }

        public override bool TryInvokeMember(InvokeMemberBinder binder, object[] args, out object result)
        {
            try
            {
                return base.TryInvokeMember(binder, args, out result);
            }
            catch (WebException)
            {
                // A WebException leaves here unchanged, with its original stack trace, unlike
                // every other exception type.
                throw;
            }
            catch(Exception ex)
            {
                return ManagerException(out result, ex.Message);
            }
        }

        public override bool TryGetMember(GetMemberBinder binder, out object result)
        {
            try
            {
                return base.TryGetMember(binder, out result);
            }
            catch (Exception ex)
            {
                return ManagerException(out result, ex.Message);
            }
        }

        public override bool TrySetMember(SetMemberBinder binder, object value)
        {
            try
            {
                return base.TrySetMember(binder, value);
            }
            catch (Exception ex)
            {
                // Only the local copy of value is set to null, and the set is reported as handled.
                return ManagerException(out value, ex.Message);
            }
        }

        protected override bool TryGetWpfCommand(GetMemberBinder binder, out object result)
        {
            try
            {
                return base.TryGetWpfCommand(binder, out result);
            }
            catch (Exception ex)
            {
                return ManagerException(out result, ex.Message);
            }
        }

        protected override void InvokeWpfCommand(WoopsaClient client, string path, NameValueCollection parameters)
        {
            try
            {
                base.InvokeWpfCommand(client, path, parameters);
            }
            catch (Exception ex)
            {
                // The result is not used, and the exception ends here once the alarm is posted.
                object result;
                ManagerException(out result, ex.Message);
            }
        }

        /// <summary>
        /// Always returns true. When Utils.ToAlarm gives null for the message, no alarm is added
        /// and the error leaves no trace.
        /// </summary>
        private bool ManagerException(out object result, string message)
        {
            result = null;
            Alarm alarm = Utils.ToAlarm(message);
            if (alarm != null)
            {
                AlarmManager.Instance.Add(alarm);
            }
            return true;
        }
    }

    public class WoopsaHmiTlcConnectorAdapter<T> : WoopsaHmiTlcConnectorAdapter
    {
        public WoopsaHmiTlcConnectorAdapter(WoopsaHmiTlcConnectorAdapter parent, WoopsaClient client, string basePath, bool isSubscribed = true)
            : base(parent, typeof(T), client, basePath)
        {
            // Set after the base constructor runs, and true unless the caller passes false.
            IsSubscribed = isSubscribed;
        }

        /// <summary>
        /// Creates a root adapter with no parent.
        /// </summary>
        public WoopsaHmiTlcConnectorAdapter(WoopsaClient client, string basePath, bool isSubscribed = true)
            : this(null, client, basePath, isSubscribed)
        { }
    }
}
