using System;
using System.Collections.Generic;
using System.DirectoryServices;

namespace com.lanlato.VHost.VHostSocket.ServerManager
{
    /// <summary>
    /// Every site class implements this contract, so adding a member forces a change in both the
    /// IIS6 and IIS7 versions.
    /// </summary>
    interface WebSiteInterface
    {
        /// <summary>
        /// Get IIS version
        /// </summary>
        /// <returns>IIS version</returns>
        IISVersion getIISVersion();

        /// <summary>
        /// bind a new domain 
        /// </summary>
        /// <param name="Domain">domain name</param>
        void addBindDomain(string Domain);

        /// <summary>
        /// domain list of binds given IP  
        /// </summary>
        /// <param name="Domain">domain name</param>
        /// <param name="IPAddressList">binding IP List</param>
        void addBindDomain(string Domain, List<string> IPAddressList);

        /// <summary>
        /// bind one IP address
        /// </summary>
        /// <param name="Domain">domain name</param>
        /// <param name="IPAddress">binding IP</param>
        void addBindDomain(string Domain, string IPAddress);

        /// <summary>
        /// bind one IP address with only one domain name
        /// </summary>
        /// <param name="BindIP">binding IP</param>
        void addBindIP(string BindIP);

        /// <summary>
        /// bind one IP address
        /// </summary>
        /// <param name="BindIP">binding IP</param>
        /// <param name="flag">whether binding IP only has one domain name</param>
        void addBindIP(string BindIP, bool flag);

        /// <summary>
        /// create virtual directory
        /// </summary>
        /// <param name="vdirname">virtual directory name</param>
        /// <param name="path">local disk path</param>
        void createVisualDir(string vdirname, string path);

        /// <summary>
        /// delete virtual directory
        /// </summary>
        /// <param name="vdirname">virtual directory name</param>
        void deleteVisualDir(string vdirname);

        /// <summary>
        /// release the resources of the web service
        /// </summary>
        void Dispose();
        
        /// <summary>
        /// Get all the domain list
        /// </summary>
        /// <returns>domain name list </returns>
        List<string> getDomainList();
    
        /// <summary>
        /// Get all the default error page
        /// </summary>
        /// <returns> the default error page name list</returns>
        List<string> getErrorsPageList();

        /// <summary>
        ///  Get all the list of IP name which bind in website
        /// </summary>
        /// <returns> IP name list</returns>
        List<string> getIPList();

        /// <summary>
        /// Get IP information table
        /// </summary>
        /// <returns>IP information table</returns>
        List<string> getIPListEx();

        /// <summary>
        /// get virtual directory information
        /// </summary>
        /// <param name="VirtualDirName">virtual directory name</param>
        /// <returns>virtual directory information</returns>
        WebVirtualDir getVirtualDir(string VirtualDirName);
        
        /// <summary>
        /// get virtual directory name list
        /// </summary>
        /// <returns>virtual directory name list </returns>
        List<string> getVirtualDirList();
        

        /// <summary>
        /// Pause the web service
        /// </summary>
        void Pause();
        
        /// <summary>
        /// remove bind domain for the IP address 
        /// </summary>
        /// <param name="Domain">domain name</param>
        void removeBindDomain(string Domain);
        
        /// <summary>
        /// remove the IP address that we bind in the service
        /// </summary>
        /// <param name="IPAddress">IP address</param>
        void removeBindIP(string IPAddress);
        
        /// <summary>
        /// reset binding IP
        /// </summary>
        /// <param name="currentIP">original IP address</param>
        /// <param name="NewIP">new IP address</param>
        void resetBindIP(string currentIP, string NewIP);
        
        /// <summary>
        /// rest binding domain name
        /// </summary>
        /// <param name="Domain">domain name</param>
        void resetDomain(string Domain);
       
        /// <summary>
        /// reset the domain list binding to IP address 
        /// </summary>
        /// <param name="Domain">domain name</param>
        /// <param name="IPList">IP address</param>
        void resetDomain(string Domain, List<string> IPList);
        /// <summary>
        /// reset domain name for some IP address
        /// </summary>
        /// <param name="Domain">domain name</param>
        /// <param name="IP">IP address</param>
        void resetDomain(string Domain, string IP);
        
        /// <summary>
        /// set the default error page directory
        /// </summary>
        /// <param name="newDirectory">default error page directory</param>
        void setErrorsPageDirectory(string newDirectory);

        /// <summary>
        /// start the web service
        /// </summary>
        /// <returns>start successfully</returns>
        bool Start();
       
        /// <summary>
        /// stop the web service
        /// </summary>
        /// <returns>stop successfully</returns>
        bool Stop();

        /// <summary>
        /// .Net execute permissions
        /// </summary>
        int AccessFlags { get; set; }

        /// <summary>
        /// script resource access
        /// </summary>
        bool AccessScript { get; set; }

        /// <summary>
        /// the identity of exucute application pool
        /// </summary>
        String AppPoolId { get;  set; }

        /// <summary>
        /// .Net verison
        /// </summary>
        string AspNetVersion { get; set; }

        /// <summary>
        /// connection timeout
        /// </summary>
        int ConnectionTimeout { get; set; }

        /// <summary>
        /// default home page
        /// </summary>
        string DefaultDoc { get; set; }

        /// <summary>
        /// custom error pages
        /// </summary>
        VHostErrorMode ErrorMode { get; set; }
        
        /// <summary>
        /// redirect URL
        /// </summary>
        String HttpRedirect { get; set; }

        /// <summary>
        /// return the identity information for anonymity user
        /// </summary>
        String IdentityID { get; }

        /// <summary>
        /// list of bind IP
        /// </summary>
        List<string> IPAddressList { get;  set; }
        
        /// <summary>
        /// log directory
        /// </summary>
        String LogFileDirectory { get;  set; }

        /// <summary>
        /// transfer bandwidth
        /// </summary>
        int MaxBandwidth { get; set; }

        /// <summary>
        /// maximum client connection
        /// </summary>
        int MaxConnections { get; set; }

        /// <summary>
        /// the running mode of IIS , classic is IIS 6 mode, integrated is IIS 7 advanced mode.
        /// </summary>
        ManagedPipelineMode Mode { get; set; }

        /// <summary>
        /// phycial path of website
        /// </summary>
        String RootPath { get; set;}

        /// <summary>
        /// file name mapping
        /// </summary>
        string ScriptMaps { get; set; }

        /// <summary>
        /// whether boot in follow program
        /// </summary>
        bool ServerAutoStart { set; }

        /// <summary>
        /// annotate of the service
        /// </summary>
        string ServerComment { get; set; }

       /// <summary>
        /// web service stats
       /// </summary>
        WebSiteState State { get; }
    }
}
