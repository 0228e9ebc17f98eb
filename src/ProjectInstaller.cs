/*
 * Registers the executable as a Windows service when it is installed through the installer tools.
 * The process installer sets it to run under the LocalService account. The service installer gives
 * it the name SolteFen, which must match the ServiceName set by IIS7Service, and a description.
 */
using System.Collections.Generic;
using System.ComponentModel;
using System.ComponentModel.Design;
using System.Configuration.Install;

namespace SELDABEX
{
    [RunInstaller(true)]
    public  class ProjectInstaller: System.Configuration.Install.Installer
    {
    private System.ServiceProcess.ServiceProcessInstaller serviceProcessInstaller1;
    private System.ServiceProcess.ServiceInstaller serviceInstaller1;
    private System.ComponentModel.IContainer components = null;
    public ProjectInstaller()
	{
		// 此调用是设计器所必需的。
		InitializeComponent();
	}
	/// <summary>
	/// 清理所有正在使用的资源。
	/// </summary>
    protected override void Dispose(bool disposing)
    {
        if (disposing && (components != null))
        {
            components.Dispose();
        }
        base.Dispose(disposing);
    }
	#region Component Designer generated code

	/// <summary>
	/// 设计器支持所需的方法 - 不要使用代码编辑器修改
	/// 此方法的内容。
	/// </summary>
    private void InitializeComponent()
    {
        this.serviceProcessInstaller1 = new System.ServiceProcess.ServiceProcessInstaller();
        this.serviceInstaller1 = new System.ServiceProcess.ServiceInstaller();
        // 
        // serviceProcessInstaller1
        // 
        this.serviceProcessInstaller1.Account = System.ServiceProcess.ServiceAccount.LocalService;
        this.serviceProcessInstaller1.Password = null;
        this.serviceProcessInstaller1.Username = null;
        // 
        // serviceInstaller1
        // 
        this.serviceInstaller1.ServiceName = "SolteFen";
        this.serviceInstaller1.Description = "IIS7网站错误定时处理服务。";
        // 
        // ProjectInstaller
        // 
        this.Installers.AddRange(new System.Configuration.Install.Installer[] {
            this.serviceProcessInstaller1,
            this.serviceInstaller1});

    }
	#endregion

    }
}
