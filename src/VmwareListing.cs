using System;
using System.Collections;
using System.Collections.Generic;
using System.Net;
using System.Management.Automation;
using System.Linq;
using System.Security.Cryptography.X509Certificates;
using System.Net.Security;

namespace VmwareBackup
{
    public partial class Vmware
    {
        /// <summary>
        /// vSphere managed-object type names, with ManagedEntity first and its subtypes after it.
        /// </summary>
        private static string[] meTree = new string[]
        {
          "ManagedEntity","ComputeResource","ClusterComputeResource",
          "Datacenter","Folder","HostSystem","ResourcePool","VirtualMachine"
        };

        /// <summary>
        /// The compute-resource type and its cluster subtype.
        /// </summary>
        private static string[] crTree = new string[]
        {
          "ComputeResource","ClusterComputeResource"
        };

        /// <summary>
        /// The history-collector base type followed by its event and task variants.
        /// </summary>
        private static string[] hcTree = new string[]
        {
          "HistoryCollector","EventHistoryCollector","TaskHistoryCollector"
        };
        public static string sTraceinfo = "";
        /// <summary>
        /// Certificate validation callback that returns true for every certificate, chain and
        /// SslPolicyErrors value, so the TLS handshake goes on whatever the server presents.
        /// </summary>
        private bool AcceptAllCertifications(object sender,
                System.Security.Cryptography.X509Certificates.X509Certificate certification,
                System.Security.Cryptography.X509Certificates.X509Chain chain,
                System.Net.Security.SslPolicyErrors sslPolicyErrors)
        {
            return true;
        }

        /// <summary>
        /// Legacy ICertificatePolicy that accepts every certificate but gathers the problem codes
        /// reported for each request, so it can print them once validation of that request is
        /// finished.
        /// </summary>
        public class CertPolicy : ICertificatePolicy
        {
            /// <summary>
            /// Static code-to-text table shared by all instances; the first constructor call fills
            /// it and later instances reuse it.
            /// </summary>
            private static Hashtable problem2text_;
            /// <summary>
            /// Per-instance map from WebRequest to an ArrayList of the uint problem codes collected
            /// for it so far.
            /// </summary>
            private Hashtable request2problems_ = null;

            /// <summary>
            /// Problem codes as uint values. The int problem argument is cast to uint before
            /// lookup, so a negative int such as -2146762495 becomes 0x800B0101 (CertEXPIRED).
            /// </summary>
            enum CertificateProblem : uint
            {
                CertEXPIRED = 0x800B0101,
                CertVALIDITYPERIODNESTING = 0x800B0102,
                CertROLE = 0x800B0103,
                CertPATHLENCONST = 0x800B0104,
                CertCRITICAL = 0x800B0105,
                CertPURPOSE = 0x800B0106,
                CertISSUERCHAINING = 0x800B0107,
                CertMALFORMED = 0x800B0108,
                CertUNTRUSTEDROOT = 0x800B0109,
                CertCHAINING = 0x800B010A,
                CertREVOKED = 0x800B010C,
                CertUNTRUSTEDTESTROOT = 0x800B010D,
                CertREVOCATION_FAILURE = 0x800B010E,
                CertCN_NO_MATCH = 0x800B010F,
                CertWRONG_USAGE = 0x800B0110,
                CertUNTRUSTEDCA = 0x800B0112
            };
            public CertPolicy()
            {
                try
                {
                    // The table is built only when it is still null, so a second CertPolicy does
                    // not call Add with duplicate keys, which a Hashtable would reject with an
                    // exception.
                    if (null == problem2text_)
                    {
                        problem2text_ = new Hashtable();
                        // Keys are stored as boxed uint. CheckValidationResult must look them up
                        // as uint too, because a boxed int with the same bits would not be equal
                        // to them.
                        problem2text_.Add((uint)CertificateProblem.CertEXPIRED,
                                          "A required certificate is not within its validity period.");
                        problem2text_.Add((uint)CertificateProblem.CertVALIDITYPERIODNESTING,
                                          "The validity periods of the certification chain do not nest correctly.");
                        problem2text_.Add((uint)CertificateProblem.CertROLE,
                                          "A certificate that can only be used as an end-entity is being used as a CA or visa versa.");
                        problem2text_.Add((uint)CertificateProblem.CertPATHLENCONST,
                                          "A path length constraint in the certification chain has been violated.");
                        problem2text_.Add((uint)CertificateProblem.CertCRITICAL,
                                          "An extension of unknown type that is labeled 'critical' is present in a certificate.");
                        problem2text_.Add((uint)CertificateProblem.CertPURPOSE,
                                          "A certificate is being used for a purpose other than that for which it is permitted.");
                        problem2text_.Add((uint)CertificateProblem.CertISSUERCHAINING,
                                          "A parent of a given certificate in fact did not issue that child certificate.");
                        problem2text_.Add((uint)CertificateProblem.CertMALFORMED,
                                          "A certificate is missing or has an empty value for an important field, such as a subject or issuer name.");
                        problem2text_.Add((uint)CertificateProblem.CertUNTRUSTEDROOT,
                                          "A certification chain processed correctly, but terminated in a root certificate which isn't trusted by the trust provider.");
                        problem2text_.Add((uint)CertificateProblem.CertCHAINING,
                                          "A chain of certs didn't chain as they should in a certain application of chaining.");
                        problem2text_.Add((uint)CertificateProblem.CertREVOKED,
                                          "A certificate was explicitly revoked by its issuer.");
                        problem2text_.Add((uint)CertificateProblem.CertUNTRUSTEDTESTROOT,
                                          "The root certificate is a testing certificate and the policy settings disallow test certificates.");
                        problem2text_.Add((uint)CertificateProblem.CertREVOCATION_FAILURE,
                                          "The revocation process could not continue - the certificate(s) could not be checked.");
                        problem2text_.Add((uint)CertificateProblem.CertCN_NO_MATCH,
                                          "The certificate's CN name does not match the passed value.");
                        problem2text_.Add((uint)CertificateProblem.CertWRONG_USAGE,
                                          "The certificate is not valid for the requested usage.");
                        problem2text_.Add((uint)CertificateProblem.CertUNTRUSTEDCA,
                                          "Untrusted CA");
                    }

                    // Each instance starts with an empty request map, so problems are never shared
                    // between policy objects.
                    request2problems_ = new Hashtable();

                }
                catch (Exception)
                {
                    // A failure here is only traced; the object is still created, possibly with
                    // request2problems_ left null.
                    Vmware.writetrace("Error in cerpolicy");
                }

            }
            /// <summary>
            /// Called once for each problem with a nonzero code, then once more with zero. It
            /// returns true in every branch, so no request is ever refused. Nonzero codes are
            /// stored, and the zero call prints and clears what was stored.
            /// </summary>
            public bool
            CheckValidationResult(ServicePoint sp, X509Certificate cert,
                                  WebRequest request, int problem)
            {
                try
                {
                    if (problem == 0)
                    { // complete set of problems
                        // With no stored list, the request had no problems, and nothing is
                        // printed.
                        System.Collections.ArrayList a =
                          (System.Collections.ArrayList)request2problems_[request];
                        if (null == a)
                        {
                            return (true);
                        }

                        string s = "";
                        // Builds one "* text" paragraph per stored code, in the order reported. A
                        // code missing from the table shows as "Unknown problem".
                        foreach (uint p in a)
                        {
                            string t = (string)problem2text_[p];
                            if (null == t)
                            {
                                t = "Unknown problem";
                            }
                            s += "* " + t + "\n\n";
                        }
                        // The entry is removed after reporting, so a later request object starts
                        // fresh and the map does not keep every request.
                        request2problems_.Remove(request);
                        System.Console.WriteLine
                        ("There were one or more problems with the server certificate:\n\n"
                          + s);
                        return (true);
                    }
                    else
                    { // just keep collecting problems...
                        // The list is created lazily on the first problem for a request. Later
                        // problems for the same request append to it.
                        System.Collections.ArrayList a =
                          (System.Collections.ArrayList)request2problems_[request];
                        if (null == a)
                        {
                            a = new System.Collections.ArrayList();
                            request2problems_[request] = a;
                        }
                        // Stored as uint so the later lookup in problem2text_ matches the uint
                        // keys.
                        a.Add((uint)problem);
                        return (true);
                    }

                }
                catch (Exception e)
                {
                    Vmware.writetrace("Error in checkvalidation result" + e.ToString());
                }

                // Reached only after an exception was traced, and it still accepts the
                // certificate.
                return true;
            }
        }

        /// <summary>
        /// Log in to a host whose product name contains "esxi" and pass the session to
        /// GetVirtualMachines_forvmcreation, which fills the two hashtables. The version is set
        /// only after the product check passes. A failed login sets error to the full exception
        /// text, and any other failure sets it to the exception message.
        /// </summary>
        public void GetVMwaremachines_forvmcreation(string ipaddress, string username, string password, string port, ref System.Collections.Hashtable virtualmachine, ref System.Collections.Hashtable virtualmachine_powerstate, ref string error, ref string version)
        {
            try
            {
                writetrace("Entered GetVMwaremachines_forvmcreation");

                // These ServicePointManager settings apply to the whole process, not only to this
                // call, and every entry point here sets them again.
                System.Net.ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(AcceptAllCertifications);

                // Raises the per-host connection limit to 99 for all later HTTP connections in the
                // process.
                System.Net.ServicePointManager.DefaultConnectionLimit = 99;
                // Adds a second delegate that also returns true. Whichever delegate's result is
                // used, every certificate is accepted.
                System.Net.ServicePointManager.ServerCertificateValidationCallback +=
                    (sender, cert, chain, sslPolicyErrors) => true;

                // Allows TLS 1.0, 1.1 and 1.2, replacing whatever protocols the process had set
                // before.
                System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls |
                                                                  SecurityProtocolType.Tls11 |
                                                                  SecurityProtocolType.Tls12;

                // Replaces the process-wide CertificatePolicy with a new instance, which has an
                // empty request map.
                System.Net.ServicePointManager.CertificatePolicy = new CertPolicy();

                Vim25Api.VimService _service;
                // ServiceInstance is the fixed root object of the vSphere API, and
                // RetrieveServiceContent on it works before login.
                Vim25Api.ManagedObjectReference _svcRef = new Vim25Api.ManagedObjectReference();

                _svcRef.type = "ServiceInstance";
                _svcRef.Value = "ServiceInstance";

                _service = new Vim25Api.VimService();
                // 60,000,000 milliseconds, which is about 16.7 hours per SOAP call.
                _service.Timeout = 60000000;

                _service.Url = "https://" + ipaddress.Trim() + ":" + port.Trim() + "/sdk";
                // The session cookie set by Login is kept here and sent on later calls. Without
                // it, each request after login would be unauthenticated.
                _service.CookieContainer = new CookieContainer();

                // Not wrapped in its own try, so an unreachable host ends in the outer catch,
                // which sets error to the exception message.
                Vim25Api.ServiceContent _sic = _service.RetrieveServiceContent(_svcRef);

                // Case-insensitive check of the product name. A server whose name does not contain
                // "esxi" gets an error and no login is tried.
                if (!_sic.about.name.ToLower().Contains("esxi"))
                {
                    error = "Please enter ESXi Username/Password";
                    return;
                }

                version = _sic.about.version;

                try
                {
                    // Login must succeed before any property retrieval. On failure the method
                    // returns without calling Logout, because no session exists.
                    _service.Login(_sic.sessionManager, username, password, null);
                }
                catch (System.Exception ex)
                {
                    error = ex.ToString();
                    Vmware.writetrace("error in connect reconnecting GetVMwaremachines" + ex.ToString());
                    return;
                }

                // If this call throws, control jumps to the outer catch and Logout is skipped.
                GetVirtualMachines_forvmcreation(ref _service, ref _sic, ref virtualmachine, ref virtualmachine_powerstate, null, null);

                // Logout has its own try so that a failure there is only traced and does not
                // overwrite results or error.
                try
                {
                   
                    _service.Logout(_sic.sessionManager);
                }
                catch (System.Exception ex)
                {
                    Vmware.writetrace("Error in Logout" + ex.ToString());
                }

            }
            catch (System.Exception ex)
            {
                // Catches failures from setup, service-content retrieval and VM listing, and
                // reports only the message.
                error = ex.Message;
                Vmware.writetrace("Error GetVMwaremachines_forvmcreation" + ex.ToString());
            }

        }

        /// <summary>
        /// Same ESXi-only flow as GetVMwaremachines_forvmcreation, but it fills a single string
        /// list through GetVirtualMachines. Both connection and login failures report ex.Message.
        /// </summary>
        public void GetVMwaremachines(string ipaddress, string username, string password, string port, ref List<string> virtualmachine, ref string error, ref string version)
        {
            try
            {
                writetrace("Eentered GetVMwaremachines");

                System.Net.ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(AcceptAllCertifications);
              
                System.Net.ServicePointManager.DefaultConnectionLimit = 99;

                System.Net.ServicePointManager.ServerCertificateValidationCallback +=
                      (sender, cert, chain, sslPolicyErrors) => true;

                System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls |
                                                            SecurityProtocolType.Tls11 |
                                                            SecurityProtocolType.Tls12;

                System.Net.ServicePointManager.CertificatePolicy = new CertPolicy();

                Vim25Api.VimService _service;
                Vim25Api.ManagedObjectReference _svcRef = new Vim25Api.ManagedObjectReference();

                _svcRef.type = "ServiceInstance";
                _svcRef.Value = "ServiceInstance";

                _service = new Vim25Api.VimService();
                _service.Timeout = 60000000;
                writetrace("Entered GetVMwaremachines ");

                _service.Url = "https://" + ipaddress.Trim() + ":" + port.Trim() + "/sdk";
                _service.CookieContainer = new CookieContainer();
                Vim25Api.ServiceContent _sic;
                // Unlike the forvmcreation variant, a failure here returns at once with the
                // message and is not traced.
                try
                {
                    _sic = _service.RetrieveServiceContent(_svcRef);
                }
                catch (Exception ex)
                {
                    error = ex.Message;
                    return;
                }

                // Only servers whose product name contains "esxi" are accepted. The version stays
                // unset when this check fails.
                if (!_sic.about.name.ToLower().Contains("esxi"))
                {
                    error = "Please enter ESXi Username/Password";
                    return;
                }

                version = _sic.about.version;
                try
                {
                    _service.Login(_sic.sessionManager, username, password, null);
                }
                catch (System.Exception ex)
                {
                    error = ex.Message;
                    return;
                   
                }

                
                // Passes null for the last two arguments, as the forvmcreation variant does.
                GetVirtualMachines(ref _service, ref _sic, ref virtualmachine, null, null);

                try
                {
                   
                    _service.Logout(_sic.sessionManager);
                }
                catch (System.Exception ex)
                {
                    Vmware.writetrace("Error in Logout" + ex.ToString());
                }

            }
            catch (System.Exception ex)
            {
                error = ex.Message;
                Vmware.writetrace("Error GetVMwaremachines" + ex.ToString());
            }

        }

        /// <summary>
        /// Checks that the credentials work. success is set to "success" only when Login returns,
        /// and then the session is closed at once. Unlike the listing methods, it does not check
        /// the product name, and it installs only the AcceptAllCertifications callback with no
        /// CertificatePolicy.
        /// </summary>
        public void connect(string ipaddress, string username, string password, string port, ref string success, ref string error, ref string version)
        {
            try
            {
                writetrace("Entered connect");

                System.Net.ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(AcceptAllCertifications);

                System.Net.ServicePointManager.DefaultConnectionLimit = 99;
                System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls |
                                                                  SecurityProtocolType.Tls11 |
                                                                  SecurityProtocolType.Tls12;

                Vim25Api.VimService _service = new Vim25Api.VimService();
                Vim25Api.ManagedObjectReference _svcRef = new Vim25Api.ManagedObjectReference();

                _svcRef.type = "ServiceInstance";
                _svcRef.Value = "ServiceInstance";

                _service.Timeout = 60000000;
                _service.Url = "https://" + ipaddress.Trim() + ":" + port.Trim() + "/sdk";
                _service.CookieContainer = new CookieContainer();

                // A failure here or in Login goes straight to the catch below, which sets error to
                // the message.
                Vim25Api.ServiceContent _sic = _service.RetrieveServiceContent(_svcRef);
                // The version is assigned before login, so it can be filled in even when the login
                // later fails.
                version = _sic.about.version;

                _service.Login(_sic.sessionManager, username, password, null);
                // Set only after Login returns without throwing. The caller can test this value
                // rather than error.
                success = "success";

                // A logout failure is traced but leaves success as it is.
                try
                {
                    _service.Logout(_sic.sessionManager);
                }
                catch (System.Exception ex)
                {
                    Vmware.writetrace("Error in Logout" + ex.ToString());
                }
            }
            catch (System.Exception ex)
            {
                // The explicit return changes nothing; the method ends here anyway.
                error = ex.Message;
                Vmware.writetrace("Error connect" + ex.ToString());
                return;
            }
        }
       
        public void getvmfromdatacentre(string dcname, string dcip, ref Vim25Api.VimService service, ref Vim25Api.ServiceContent _sic, Vim25Api.ObjectContent[] ocary, ref List<string> vmamachines)
        {
            try
            {
                writetrace("Entered getvmfromdatacentre");
                try
                {
                    // An empty array still yields one record, as long as both names are set, so
                    // the datacenter and host appear in the output even with no VMs.
                    if (ocary.Length == 0)
                    {
                        if (!string.IsNullOrEmpty(dcname) &&
                            !string.IsNullOrEmpty(dcip))
                        {
                            vmamachines.Add(dcname + "\u0006" + dcip + "\u0006" + "!!)*&%test!!)*&%" + "\u0006" + "!!)*&%test!!)*&%" + "\u0006" + "\u0008" + "!!)*&%test!!)*&%");
                        }

                        return;
                    }
                }
                catch
                {
                }

                // Each entry is handled in its own try, so a VM whose config or properties fail is
                // traced and skipped.
                foreach (var oc in ocary)
                {
                    try
                    {


                        var mr = oc.obj;
                        var vmname = "";
                        Vim25Api.VirtualMachineConfigInfo configInfo;
                        // The full config is fetched with a separate call per VM; the .vmx path
                        // and hardware list come from it.
                        configInfo = (Vim25Api.VirtualMachineConfigInfo)GetDynamicProperty(ref service, ref _sic, mr, "config");

                        // Only the "name" property is read from the set already retrieved. If it
                        // is absent, vmname stays empty.
                        Vim25Api.DynamicProperty[] dps = oc.propSet;
                        foreach (Vim25Api.DynamicProperty dp in dps)
                        {
                            if (dp.name.Equals("name"))
                            {
                                vmname = (string)dp.val;
                            }
                        }
                        string vmpathname = configInfo.files.vmPathName;

                        Vim25Api.VirtualHardware hwInfo = configInfo.hardware;

                        var datastoreMors = new Vim25Api.ManagedObjectReference[0];
                        // The first element of the result is expected to be the VM's datastore
                        // reference array. If it is not that type, the as-cast gives null and the
                        // foreach below throws, which skips this VM.
                        object[] objCont = getProperties(ref _sic, ref service, mr, new string[] { "datastore" });
                        datastoreMors = objCont[0] as Vim25Api.ManagedObjectReference[];

                        // Fetches each datastore's summary in its own try, so one bad datastore is
                        // only traced.
                        foreach (var datastoreMor in datastoreMors)
                        {
                            try
                            {
                                Vim25Api.ObjectContent oc1 = GetObjectProperties(ref service, ref _sic, _sic.propertyCollector, datastoreMor, new string[] { "summary" })[0];
                                var dsummary = oc1.propSet[0].val as Vim25Api.DatastoreSummary;
                                var dsName = dsummary.name;
                            }
                            catch (System.Exception ex)
                            {
                                writetrace("Error in getvmfromdatacentre " + ex.ToString());
                            }
                        }

                        Vim25Api.VirtualDevice[] devices = hwInfo.device;
                        string vmdkpath = "";
                        if (devices != null)
                        {
                            for (int k = 0; k < devices.Length; k++)
                            {
                                try
                                {
                                    Vim25Api.VirtualDeviceBackingInfo backingInfo = devices[k].backing;
                                    // Devices whose backing is not file-based fail this cast or
                                    // the fileName access. The empty catch skips them, so
                                    // controllers, NICs and similar devices drop out silently.
                                    string backingInfoName = ((Vim25Api.VirtualDeviceFileBackingInfo)backingInfo).fileName;
                                    if (backingInfoName.ToLower().EndsWith(".vmdk"))
                                    {
                                        // The as-cast makes changeId null for disk backings that
                                        // are not FlatVer2.
                                        var changeId = (backingInfo as Vim25Api.VirtualDiskFlatVer2BackingInfo)?.changeId;
                                        string summary = devices[k].deviceInfo.summary;
                                        // The summary is appended before the hard cast below. A
                                        // .vmdk with another backing type still adds its summary,
                                        // and only the later steps are skipped.
                                        vmdkpath = vmdkpath + "\u0006" + summary;
                                        string backdatastore = "";
                                        // Throws InvalidCastException for non-FlatVer2 backings;
                                        // the empty catch then moves on to the next device.
                                        Vim25Api.VirtualDiskFlatVer2BackingInfo disk = (Vim25Api.VirtualDiskFlatVer2BackingInfo)backingInfo;
                                        Vim25Api.ManagedObjectReference thisDsMor = disk.datastore;
                                        Vim25Api.VirtualMachineConfigInfo datastoreName = (Vim25Api.VirtualMachineConfigInfo)GetDynamicProperty(ref service, ref _sic, thisDsMor, "datastore");

                                        backdatastore = disk.datastore.ToString();

                                        if (disk != null)
                                        {
                                            disk = disk.parent;
                                            while (disk != null)
                                            {
                                                backingInfoName = backingInfoName + "\u0006" + disk.fileName;
                                                disk = disk.parent;
                                            }
                                        }
                                    }
                                }
                                catch
                                { }
                            }
                        }
                        // The record is added only when the datacenter name has none of \ / : * ?
                        // < > |. For example, "DC/East" is traced but never added.
                        if (!(new[] { @"\", "/", ":", "*", "?", "<", ">", "|" }

                                                       .Any(t => dcname.Contains(t))))
                        {
                            writetrace("check and added characters");
                            writetrace("checked for special characters " + dcname + "\u0006" + dcip + "\u0006" + vmname + "\u0006" + vmpathname + "\u0006" + "\u0008" + vmdkpath);
                            vmamachines.Add(dcname + "\u0006" + dcip + "\u0006" + vmname + "\u0006" + vmpathname + "\u0006" + "\u0008" + vmdkpath);

                        }
                        else
                        {
                            // A rejected record is written to the trace only, so callers never see
                            // VMs from such datacenters.
                            writetrace("checked for special characters " + dcname + "\u0006" + dcip + "\u0006" + vmname + "\u0006" + vmpathname + "\u0006" + "\u0008" + vmdkpath);

                        }
                    }
                    catch (System.Exception ex)
                    {
                        // Per-VM failures, including a missing config, are traced, and the loop
                        // goes on.
                        Vmware.writetrace("Error getvmfromdatacentre forloop " + ex.ToString());
                    }
                }
            }
            catch (System.Exception ex)
            {
                Vmware.writetrace("Error getvmfromdatacentre " + ex.ToString());
            }
        }

        /// <summary>
        /// Requires a server whose product name contains "vcenter". It walks datacenters, then the
        /// hosts in each, then each host's VMs, and getvmfromdatacentre appends the records to
        /// virtualmachine. Failures after login are only traced and never set error, so callers can
        /// get a partial list with an empty error.
        /// </summary>
        public void GetVMdatastore(string ipaddress, string username, string password, string port, ref List<string> virtualmachine, ref string error, ref string version)
        {
            try
            {

                System.Net.ServicePointManager.ServerCertificateValidationCallback = new RemoteCertificateValidationCallback(AcceptAllCertifications);

                System.Net.ServicePointManager.DefaultConnectionLimit = 99;
                System.Net.ServicePointManager.ServerCertificateValidationCallback +=
                    (sender, cert, chain, sslPolicyErrors) => true;

                System.Net.ServicePointManager.SecurityProtocol = SecurityProtocolType.Tls |
                                                                  SecurityProtocolType.Tls11 |
                                                                  SecurityProtocolType.Tls12;

                System.Net.ServicePointManager.CertificatePolicy = new CertPolicy();

                writetrace("Entered GetVMdatastore");
                Vim25Api.VimService _service;
                Vim25Api.ManagedObjectReference _svcRef = new Vim25Api.ManagedObjectReference();

                _svcRef.type = "ServiceInstance";
                _svcRef.Value = "ServiceInstance";

                _service = new Vim25Api.VimService();
                _service.Timeout = 60000000;
                _service.Url = "https://" + ipaddress.Trim() + ":" + port.Trim() + "/sdk";
                _service.CookieContainer = new CookieContainer();
                Vim25Api.ServiceContent _sic;

                try
                {
                    _sic = _service.RetrieveServiceContent(_svcRef);
                }
                catch (Exception ex)
                {
                    error = ex.Message;
                    return;
                }


                // Unlike the ESXi methods, the version is set before the product check, so it is
                // filled in even when the server is rejected.
                version = _sic.about.version;
                // Case-insensitive match on "vcenter". An ESXi host fails here before any login.
                if (!_sic.about.name.ToLower().Contains("vcenter"))
                {
                    error = "Please enter vcenter Username/Password";
                    return;
                }

                try
                {
                    _service.Login(_sic.sessionManager, username, password, null);

                }
                catch (Exception ex)
                {
                    error = ex.Message;
                    return;
                }


                // The first query starts at the root folder and asks only for each Datacenter's
                // "name".
                Vim25Api.ManagedObjectReference _root = _sic.rootFolder;
                String[][] typeInfo;
                typeInfo = new string[][]
                {
                    new string[] { "Datacenter", "name" },
                };
                Vim25Api.ManagedObjectReference _collector = _sic.propertyCollector;
                Vim25Api.SelectionSpec[] _specSet;
                _specSet = null;

                // The traversal set lets the property collector reach past the root folder into
                // nested objects; without a selectSet only the root itself would be examined.
                _specSet = buildFullTraversal();

                Vim25Api.PropertySpec[] _property_set;

                // Each typeInfo row is a type followed by the properties to read, here Datacenter
                // and name.
                _property_set = BuildPropertySpecArray(typeInfo);
                Vim25Api.PropertyFilterSpec _spec = new Vim25Api.PropertyFilterSpec();

                _spec.propSet = _property_set;
                // skip = false means the start object itself is also checked against the property
                // specs.
                _spec.objectSet = new Vim25Api.ObjectSpec[] { new Vim25Api.ObjectSpec() };
                _spec.objectSet[0].obj = _root;
                _spec.objectSet[0].skip = false;
                _spec.objectSet[0].selectSet = _specSet;

                
                // Each datacenter is handled in its own try, so a failure in one datacenter does
                // not stop the others.
                foreach (Vim25Api.ObjectContent dc in retrievePropertiesEx(ref _service, _collector, new Vim25Api.PropertyFilterSpec[] { _spec }, null))
                {
                    try
                    {
                        var datacenterMor = dc.obj;
                        var dcdp = dc.propSet;
                        var dcname = "";
                        var dcip = "";
                        // Only the "name" property sets dcname. If it is missing, dcname stays
                        // empty and the special-character check still passes.
                        foreach (var propDataCenter in dcdp)
                        {
                            try
                            {
                                if ((propDataCenter.name).Equals("name"))
                                {
                                    string dc_name = (String)propDataCenter.val;
                                    dcname = dc_name;
                                    Console.WriteLine("VM name:" + dc_name);
                                }
                            }
                            catch (System.Exception ex)
                            {
                                writetrace("Entered GetVMdatastore 1" + ex.ToString());
                            }

                        }


                        // The second query, rooted at this datacenter, reads the name of every
                        // HostSystem under it.
                        String[][] typeInfo1 = new string[][]
                                {
                                                    new string[] {"HostSystem", "name" },
                                };
                       
                    

                        Vim25Api.SelectionSpec[] _specSet1;
                        _specSet1 = null;

                        _specSet1 = buildFullTraversal();

                        Vim25Api.PropertySpec[] _property_set1;

                        _property_set1 = BuildPropertySpecArray(typeInfo1);
                        Vim25Api.PropertyFilterSpec _spec1 = new Vim25Api.PropertyFilterSpec();

                        _spec1.propSet = _property_set1;
                        _spec1.objectSet = new Vim25Api.ObjectSpec[] { new Vim25Api.ObjectSpec() };
                        // Rooting the search at the datacenter keeps hosts from other datacenters
                        // out of this pass.
                        _spec1.objectSet[0].obj = datacenterMor;
                        _spec1.objectSet[0].skip = false;
                        _spec1.objectSet[0].selectSet = _specSet1;
                        

                        // Each host is handled in its own try, so one failing host is traced and
                        // the next one is still read.
                        foreach (Vim25Api.ObjectContent host in retrievePropertiesEx(ref _service, _collector, new Vim25Api.PropertyFilterSpec[] { _spec1 }, null))
                        {
                            try
                            {
                                 

                                var hostMor = host.obj;
                                var hostprops = host.propSet;
                                foreach (var propHost in hostprops)
                                {
                                    if ((propHost.name).Equals("name"))
                                    {
                                        string host_name = (String)propHost.val;
                                        // dcip receives the host's name property, and this value
                                        // becomes the second field of every record for this host.
                                        dcip = host_name;
                                        Console.WriteLine("VM name:" + host_name);
                                    }
                                }

                                // The outer typeInfo, _specSet, _property_set and _spec are reused
                                // for the VM query. This is harmless because the datacenter
                                // enumeration above has already been evaluated.
                                typeInfo = new string[][]
                        {
                        new string[] { "VirtualMachine", "name" },
                        };

                                _specSet = null;

                                _specSet = buildFullTraversal();

                                _property_set = BuildPropertySpecArray(typeInfo);
                                _spec = new Vim25Api.PropertyFilterSpec();

                                _spec.propSet = _property_set;
                                _spec.objectSet = new Vim25Api.ObjectSpec[] { new Vim25Api.ObjectSpec() };
                                // Rooting at the host limits the results to VMs the traversal
                                // reaches from that host.
                                _spec.objectSet[0].obj = hostMor;
                                _spec.objectSet[0].skip = false;
                                _spec.objectSet[0].selectSet = _specSet;


                                Vim25Api.ObjectContent[] vmContents = retrievePropertiesEx(ref _service, _collector, new Vim25Api.PropertyFilterSpec[] { _spec }, null);
                                // An empty result for a host produces the marker record from
                                // getvmfromdatacentre, since dcname and dcip are usually both set
                                // by now.
                                getvmfromdatacentre(dcname, dcip, ref _service, ref _sic, vmContents, ref virtualmachine);
                            }
                            catch (System.Exception ex)
                            {
                                writetrace("Error GetVMdatastore inside loop" + ex.ToString());
                            }
                        }
                    }
                    catch (System.Exception ex)
                    {
                        writetrace("Error GetVMdatastore loop" + ex.ToString());
                    }
                }

                // A logout failure is traced only. The records already collected are returned.
                try
                {
                    _service.Logout(_sic.sessionManager);
                }
                catch (System.Exception ex)
                {
                    Vmware.writetrace("Error in Logout" + ex.ToString());
                }

            }
            catch (System.Exception ex)
            {
                // Catches setup failures after login, such as in the traversal or the first query,
                // and traces them only. error is left unchanged here.
                writetrace("Error GetVMdatastore" + ex.ToString());
            }

            return;
        }
    }
}
