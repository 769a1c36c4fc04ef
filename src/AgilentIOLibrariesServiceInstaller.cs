/*
 * Registers the ElviZa Windows service: the constructor builds a process installer that runs it as
 * LocalSystem and a service installer that starts it automatically, then adds both to Installers
 * so install tools run them together.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.Configuration.Install;
using System.ServiceProcess;

namespace Agilent.TMFramework.Connectivity
{
    /// <summary>
    /// RunInstaller(true) lets installation tools such as InstallUtil find and run this class in
    /// the assembly.
    /// </summary>
    [RunInstaller(true)]
    public class AgilentIOLibrariesServiceInstaller : Installer
    {
        private System.ComponentModel.IContainer components;
        private ServiceProcessInstaller ElviZaProcessInstaller;
        private ServiceInstaller ElviZaInstaller;

        public AgilentIOLibrariesServiceInstaller()
        {
            InitializeComponent();
        }

        protected override void Dispose(bool disposing)
        {
            if (disposing && (components != null))
            {
                components.Dispose();
            }
            base.Dispose(disposing);
        }

        /// <summary>
        /// LocalSystem needs no credentials. Windows starts seclogon, eventlog and rpcss before
        /// ElviZa.
        /// </summary>
        private void InitializeComponent()
        {
            this.ElviZaProcessInstaller = new System.ServiceProcess.ServiceProcessInstaller();
            this.ElviZaInstaller = new System.ServiceProcess.ServiceInstaller();
            // 
            // ElviZaProcessInstaller
            // 
            this.ElviZaProcessInstaller.Account = System.ServiceProcess.ServiceAccount.LocalSystem;
            this.ElviZaProcessInstaller.Password = null;
            this.ElviZaProcessInstaller.Username = null;
            // 
            // ElviZaInstaller
            // 
            this.ElviZaInstaller.Description = "Provides system level services needed by the Agilent IO Libraries ";
            this.ElviZaInstaller.DisplayName = "Agilent IO Libraries Service";
            this.ElviZaInstaller.ServiceName = "ElviZa";
            this.ElviZaInstaller.ServicesDependedOn = new string[] {
                    "seclogon",
                    "eventlog",
                    "rpcss"};
            this.ElviZaInstaller.StartType = System.ServiceProcess.ServiceStartMode.Automatic;
            // 
            // AgilentIOLibrariesServiceInstaller
            // 
            this.Installers.AddRange(new System.Configuration.Install.Installer[] {
            this.ElviZaProcessInstaller,
            this.ElviZaInstaller});
        }
    }
}
