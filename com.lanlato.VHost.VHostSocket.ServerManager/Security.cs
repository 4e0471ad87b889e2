/*
 * Adds access rules to the existing access list of a directory, either from ready-made rules or
 * from an account plus flags. A missing directory throws, while any failure after that check
 * returns false.
 */
using System;
using System.IO;
using System.Security.AccessControl;
using System.Security.Principal;

namespace com.lanlato.VHost.VHostSocket.ServerManager
{
    /// <summary>
    /// 安全类，供资源权限控制
    /// </summary>
    public class Security
    {
        /// <summary>
        /// 给文件指定账号添加权限
        /// </summary>
        /// <param name="directoryPath">文件物理地址</param>
        /// <param name="accessrules">授权规则</param>
        public static bool addDirectorySecurity(string directoryPath, FileSystemAccessRule[] accessrules)
        {
            if (!Directory.Exists(directoryPath))//没有这个目录
            {
                throw new Exception("目录" + directoryPath + "不存在");
            }
            try
            {
                DirectorySecurity ds = Directory.GetAccessControl(directoryPath);
                // All rules go into one copy of the access list, which is written back in a single
                // call, so a failing rule leaves the directory unchanged. A null rule array is
                // also caught and gives false.
                foreach (FileSystemAccessRule rule in accessrules)  //赋予权限    
                    ds.AddAccessRule(rule);

                Directory.SetAccessControl(directoryPath, ds);  //修改后写回     

                return true;
            }
            catch
            {
                return false;
            }        }
        /// <summary>
        /// 给文件指定账号添加权限
        /// </summary>
        /// <param name="directoryPath">文件物理地址</param>
        /// <param name="account">需要授权的用户账户</param>
        /// <param name="rights">授权的权限类型</param>
        /// <param name="contype">授权的控制类型</param>
        /// <param name="ihflags">继承权限</param>
        /// <param name="pflags">传回权限</param>
        public static bool addDirectorySecurity(string directoryPath, string account, FileSystemRights rights, AccessControlType contype, InheritanceFlags ihflags, PropagationFlags pflags)
        {
            if (!Directory.Exists(directoryPath))//没有这个目录
            {
                throw new Exception("目录" + directoryPath + "不存在");
            }
            try
            {
                DirectorySecurity ds = Directory.GetAccessControl(directoryPath);//得到该目录的访问控制列表
                // The constructor takes the inheritance and propagation flags before the control
                // type, which is a different order from this method's parameters.
                FileSystemAccessRule fsar = new FileSystemAccessRule(account, rights, ihflags, pflags, contype);//定义访问规则

                // AddAccessRule merges the rule into the existing list instead of replacing it.
                ds.AddAccessRule(fsar);      //添加需要赋予的权限至目录的访问控制列表规则

                Directory.SetAccessControl(directoryPath, ds);//修改后写回     

                return true;
            }
            catch
            {
                return false;
            }
        }

    }
}
