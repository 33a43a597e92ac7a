/*
 * Collects VirtualMachine names through the vSphere property collector, either across the whole
 * inventory or grouped per host inside one named datacenter. Both methods build a
 * PropertyFilterSpec the same way. Each spec names the object type and the "name" property, starts
 * at a chosen root object and uses buildFullTraversal for the select set. Each spec is then passed
 * to retrievePropertiesEx with the same property collector from the ServiceContent. The
 * per-datacenter method chains three such queries: datacenters from the root folder, then hosts
 * from the matched datacenter, then VMs from each host. Exceptions are logged through writetrace
 * and swallowed, so callers receive null or a partially filled list instead of an exception.
 */
using System;
using System.Collections.Generic;
using System.Management.Automation;
using System.Management.Automation.Runspaces;
using System.Windows.Forms;
using Vim25Api;

namespace VmwareBackup
{
    public partial class Vmware
    {
        /// <summary>
        /// Returns null if anything throws before the final call, because oc is only assigned by
        /// retrievePropertiesEx.
        /// </summary>
        public ObjectContent[] getvirtualmachinesproperties(ref VimService service, ref ServiceContent content)
        {
            ObjectContent[] oc = null;
            try
            {
                writetrace("Entered getvirtualmachinesproperties");
                var rootFolder = content.rootFolder;
                // Each inner array pairs a managed object type with the properties to fetch. Here
                // only the name of each VirtualMachine is requested.
                string[][] typeInfo = new string[][] {
				new string[] {"VirtualMachine", "name"}};

                var pc = content.propertyCollector;
                SelectionSpec[] selectionSpecs = null;
                selectionSpecs = buildFullTraversal();
                PropertySpec[] propertySpecs =
                  BuildPropertySpecArray(typeInfo);
                PropertyFilterSpec fs = new PropertyFilterSpec();
                fs.propSet = propertySpecs;
                // A single ObjectSpec starts the search at the inventory root folder. Setting skip
                // to false lets the starting object itself be matched as well as anything the
                // select set reaches from it.
                fs.objectSet = new ObjectSpec[] { new ObjectSpec() };
                fs.objectSet[0].obj = rootFolder;
                fs.objectSet[0].skip = false;
                fs.objectSet[0].selectSet = selectionSpecs;
                oc = retrievePropertiesEx(ref service, pc,
                  new PropertyFilterSpec[] { fs }, null);
            }
            catch (Exception e)
            {
                writetrace("Error getvirtualmachinesproperties" + e.ToString());
            }
            return oc;
        }
        /// <summary>
        /// Returns one ObjectContent array per host of the datacenter whose name matches dc_name.
        /// Errors at any level are logged and that datacenter, host or property is skipped, so the
        /// list may be empty or shorter than the host count.
        /// </summary>
        public List<ObjectContent[]> getDCmachinesproperties(ref VimService service, ref ServiceContent content, string dc_name)
        {
            ObjectContent[] oc = null;
            List<ObjectContent[]> virtual_machines = new List<ObjectContent[]>();
            try
            {
                writetrace("Entered getDCmachinesproperties");
                var rootFolder = content.rootFolder;
                // The first query only lists datacenters with their names, so the caller's dc_name
                // can be matched against them.
                string[][] typeInfo = new string[][] {
				new string[] {"Datacenter", "name"}};

                var pc = content.propertyCollector;

                SelectionSpec[] selectionSpecs = null;

                selectionSpecs = buildFullTraversal();
                PropertySpec[] propertySpecs =
                  BuildPropertySpecArray(typeInfo);
                PropertyFilterSpec fs = new PropertyFilterSpec();
                fs.propSet = propertySpecs;
                fs.objectSet = new ObjectSpec[] { new ObjectSpec() };
                fs.objectSet[0].obj = rootFolder;
                fs.objectSet[0].skip = false;
                fs.objectSet[0].selectSet = selectionSpecs;
                foreach (var datacenter in retrievePropertiesEx(ref service, pc,
                  new PropertyFilterSpec[] { fs }, null))
                {
                    try
                    {
                        var datacenter_obj = datacenter.obj;
                        var properties = datacenter.propSet;
                        // Starts empty, so a datacenter whose name property is missing or
                        // unreadable only matches a dc_name that trims to empty.
                        var name_datacenter = "";
                        foreach (var prop in properties)
                        {
                            // The per-property try keeps one bad property value, such as a
                            // non-string cast, from abandoning the whole datacenter.
                            try
                            {
                                if (prop.name.Equals("name"))
                                {
                                    string name = (string)prop.val;
                                    name_datacenter = name;
                                    Console.WriteLine("VM name:" + name);
                                }
                            }
                            catch (Exception e)
                            {
                                writetrace("Error in getDCmachineproperties for loop inside " + e.ToString());
                            }
                        }
                        writetrace("getDCmachineproperties1 for loop inside " + dc_name.ToString());
                        writetrace("getDCmachineproperties1 for loop inside " + name_datacenter.ToString());
                        // The match ignores case and surrounding spaces. For example, dc_name "
                        // Lab-DC " matches a datacenter named "lab-dc", while non-matching
                        // datacenters skip all host and VM queries.
                        if (!dc_name.ToLower().Trim().Equals(name_datacenter.ToLower().Trim()))
                        { continue; }
                        writetrace("getDCmachineproperties1 name matched:: " + name_datacenter);
                        string[][] typeInfo2 = new string[][] {
				new string[] {"HostSystem", "name"}};

                        SelectionSpec[] selectionSpecs1 = null;

                        selectionSpecs1 = buildFullTraversal();
                        PropertySpec[] propertySpecs1 =
                           BuildPropertySpecArray(typeInfo2);
                        PropertyFilterSpec fs1 = new PropertyFilterSpec();
                        fs1.propSet = propertySpecs1;
                        fs1.objectSet = new ObjectSpec[] { new ObjectSpec() };
                        // The host query is rooted at the matched datacenter object instead of the
                        // root folder, which limits results to hosts reachable from that
                        // datacenter.
                        fs1.objectSet[0].obj = datacenter_obj;
                        fs1.objectSet[0].skip = false;
                        fs1.objectSet[0].selectSet = selectionSpecs1;

                        foreach (var host in retrievePropertiesEx(ref service, pc,
                        new PropertyFilterSpec[] { fs1 }, null))
                        {
                            try
                            {
                                var host_properties = host.propSet;
                                // The host name is read but not stored, and host grouping in the
                                // result relies only on the order in which hosts are returned.
                                foreach (var prop in host_properties)
                                {
                                    try
                                    {
                                        if (prop.name.Equals("name"))
                                        {
                                            string name = (string)prop.val;
                                        }
                                    }
                                    catch (Exception e)
                                    {
                                        writetrace("Error in properties getDcmachineproperties::" + e.ToString());
                                    }
                                }
                                var host_obj = host.obj;
                                string[][] typeInfo1 = new string[][] {
				new string[] {"VirtualMachine", "name"}};

                                SelectionSpec[] selectionSpecs2 = null;

                                selectionSpecs2 = buildFullTraversal();
                                PropertySpec[] propertySpecs2 =
                                   BuildPropertySpecArray(typeInfo1);
                                PropertyFilterSpec fs2 = new PropertyFilterSpec();
                                fs2.propSet = propertySpecs2;
                                fs2.objectSet = new ObjectSpec[] { new ObjectSpec() };
                                // The VM query is rooted at the current host, so each array holds
                                // the VMs reachable from that host.
                                fs2.objectSet[0].obj = host_obj;
                                fs2.objectSet[0].skip = false;
                                fs2.objectSet[0].selectSet = selectionSpecs2;

                                oc = retrievePropertiesEx(ref service, pc,
                                  new PropertyFilterSpec[] { fs2 }, null);
                                // The result list gets one entry per successfully queried host, in
                                // host order. A host whose query throws adds nothing because the
                                // catch below skips the Add.
                                virtual_machines.Add(oc);
                            }
                            catch (Exception e)
                            {
                                writetrace("Error in inside getDcmachineproperties::" + e.ToString());
                            }
                        }
                    }
                    catch (Exception e)
                    {
                        writetrace("Error in outside getDcmachineproperties::" + e.ToString());
                    }
                }
            }
            catch (Exception e)
            {
                writetrace("Error getDCmachinesproperties" + e.ToString());
            }
            // Whatever was gathered before an exception is still returned, because every catch
            // only logs.
            return virtual_machines;
        }
    }
}
