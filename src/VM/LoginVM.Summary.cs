#region usings

using System.Security.Cryptography;
using System.Windows;
using evranex.com.magic.config;
using evranex.com.magic.enums;
using evranex.com.magic.model;
using evranex.com.magic.vm.externalComponents;
using evranex.com.magic.vo;
using evranex.com.utils;
using evranex.com.magic.events;
using evranex.Properties;
using MvvmFoundation.Wpf;
using FocusVMLib;


#endregion

namespace evranex.com.magic.vm
{
    /// <summary>
    /// ViewModel of LoginView class.
    /// </summary>
    public partial class LoginVM : ObservableObject, IFocusMover
    {
    }
}
