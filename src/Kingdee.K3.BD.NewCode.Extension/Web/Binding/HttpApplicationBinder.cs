/*
 * Object handed to script code to shape responses. returns normalizes any value into a
 * ReturnResult and keeps it in Result. getService resolves a required service from the HttpService
 * dependencies. @throw raises a plain Exception carrying the given message.
 */
using Kingdee.K3.BD.NewCode.Core.DependencyInjection;
using Kingdee.K3.BD.NewCode.Core.Web;
using Kingdee.K3.BD.NewCode.Core.Web.Exceptions;
using System;
using System.Reflection;

namespace Kingdee.K3.BD.NewCode.Extension.Web.Binding
{
    public class HttpApplicationBinder
    {
        protected HttpService Service { get; private set; }

        public ReturnResult Result { get; private set; }

        public HttpApplicationBinder(HttpService service)
        {
            Service = service;
        }

        public ReturnResult returns(object value)
        {
            // An IronPython exception object is swapped for the CLR exception it wraps, so the
            // Exception branch below handles it.
            if (value is IronPython.Runtime.Exceptions.PythonExceptions.BaseException)
            {
                value = (value as IronPython.Runtime.Exceptions.PythonExceptions.BaseException).clsException;
            }
            if (value is ReturnResult)
            {
                Result = value as ReturnResult;
            }
            else if (value is Exception)
            {
                var ex = value as Exception;

                // Only one level of TargetInvocationException is unwrapped, and only when it has
                // an inner exception.
                if (ex is TargetInvocationException && ex.InnerException != null)
                    ex = ex.InnerException;

                if (ex is HttpInteractionException)
                {
                    Result = ReturnResult.Interaction(ex as HttpInteractionException);
                }
                else if(ex is HttpStatusException)
                {
                    var status = ex as HttpStatusException;

                    Result = ReturnResult.Fail(status.Code, status.Message);
                }
                else
                {
                    // Any other exception becomes a failure carrying only its message.
                    Result = ReturnResult.Fail(ex.Message);
                }
            }
            else
            {
                // Any non-exception value, including null, is wrapped as normal return data.
                Result = ReturnResult.Return(value);
            }
            return Result;
        }

        public T getService<T>()
        {
            return Service.Dependencies.GetRequiredService<T>();
        }

        public void @throw(string message)
        {
            throw new Exception(message);
        }
    }
}
