using System;
using System.Linq;
using Lanrovel.Engineering.Device.Contracts.Services;
using Lanrovel.Engineering.Lxd.Code;
using Lanrovel.Engineering.Parameter.Contracts.Model;
using Lanrovel.Engineering.Parameter.Contracts.Services;
using Lanrovel.Engineering.Password.Contracts.Services;
using Lanrovel.Model.Device;
using Microsoft.Practices.Unity;

namespace Lanrovel.Implementations.Password
{
    /// <summary>
    /// A device type has a password where its description has the parameter group "Password"; its
    /// first code holds the password, and the device is protected while that code is not 0.
    /// </summary>
    internal sealed class PasswordManager : IPasswordManager
    {
        [Dependency]
        public ILxdDescriptionManager LxdDescriptionManager { get; set; }

        [Dependency]
        public ICodeParameterManager ParameterManager { get; set; }

        public bool HasPasswordFunctionality(IDevice device)
        {
            return this.PasswordCode(device) != null;
        }

        public bool IsProtected(IDevice device)
        {
            LXDCodeRef code = this.PasswordCode(device);
            ICodeParameter parameter = code == null ? null : this.ParameterManager.GetCodeParameter(device, code.Number, code.SubCode);
            IParameterResult read = parameter == null ? null : this.ParameterManager.Read(parameter);
            return read != null && !read.HasError && Convert.ToInt64(read.ParameterValue.Value) != 0;
        }

        private LXDCodeRef PasswordCode(IDevice device)
        {
            return this.LxdDescriptionManager.GetLxd(device)?.ParameterGroupList?.GetParameterGroup("Password")?.Codes.FirstOrDefault();
        }
    }
}
