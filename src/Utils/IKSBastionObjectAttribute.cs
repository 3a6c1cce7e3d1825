using System;
using System.ComponentModel;
using System.ComponentModel.DataAnnotations;
using System.Dynamic;
using System.Net.NetworkInformation;
using System.ServiceProcess;
using System.Xml.Serialization;
using Newtonsoft.Json;
using NReco.Logging.File;
using QRCoder;

namespace TelnoLio.IKS.Utils
{
    /// <summary>
    /// Classes only, at most once each; subclasses inherit the tag because AllowMultiple and
    /// Inherited keep their defaults.
    /// </summary>
    [AttributeUsage(AttributeTargets.Class)]
    public class IKSBastionObjectAttribute : Attribute
    {
        public string Description { get; set; }

        /// <summary>
        /// The description is stored unchecked, so null or empty is kept.
        /// </summary>
        public IKSBastionObjectAttribute(string description)
        {
            Description = description;
        }
    }
}
