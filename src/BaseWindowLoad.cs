/*
 * Loads a window class by reflection from a DLL named after it in a given directory, checks that
 * it derives directly from BaseWindow, and then either reads its descriptive fields into a Packet
 * or creates it and runs its DoWindow. GetInfo and the full Invoke both attach an AssemblyResolve
 * handler for the directory while loading and detach it afterwards. They gather any failure into
 * one message and throw it as a single Exception at the end. The shorter Invoke overloads supply
 * defaults and pass through to the full one. BaseWindow declares the public fields that the loader
 * reads and sets by name.
 */
using System;
using System.Windows;
using System.Windows.Controls;

namespace Library {

    public class BaseWindowLoad {

        // returns an XML string of the information stored on the entity
        // a_name is of the form "Dataitem.Dataitem"
        public static string GetInfoXML(
            string a_dir,
            string a_name
        ) {
            // Builds the Packet through GetInfo, so any load or check failure reaches the caller
            // as GetInfo's exception, and then serializes it with MarkupOut.
            return GetInfo(a_dir, a_name).MarkupOut(false);
        }


        // returns a packet of the information stored on the entity
        // a_name is of the form "Dataitem.Dataitem"
        public static Packet GetInfo(
            string a_dir,
            string a_name
        ) {
            Packet a_rtn = new Packet();
            string ErrMess   = string.Empty                         ;
            // No separator is inserted, so a_dir must already end with one. For example, a_dir
            // "C:\\apps\\" and a_name "Survey" give path "C:\\apps\\Survey.DLL" and type
            // "Survey.Survey".
            string a_file    = a_name + ".DLL"                      ;
            string a_loc     = a_name + "." + a_name                ;
            string a_path    = a_dir + a_file                       ;

            // The handler is built around a_dir and is removed again after loading, so it is
            // attached only for the span of this call.
            AssemblyResolve a_resolve = new AssemblyResolve(a_dir);
            AppDomain.CurrentDomain.AssemblyResolve += a_resolve.EventHandler;

            // load the assembly
            try {
                System.Reflection.Assembly MyAssembly =
                    AssemblyUtility.Get(a_path);

                // gets the specific class
                // a_loc = "Package.ClassName"
                Type MyType = MyAssembly.GetType(a_loc);

                // Errors are recorded rather than thrown here so that the handler removal after
                // the try still runs before the exception is raised.
                if (MyType == null) {
                    ErrMess = "Cannot find class \"" + a_name + "\"" +
                        " in file \"" + a_path + "\"";
                }
                else if (MyType.BaseType.FullName != "Library.BaseWindow") {
                    // Only the immediate base type is compared, so a class derived from a subclass
                    // of BaseWindow is rejected.
                    ErrMess = "Class \"" + a_name +
                        "\" was not derived from Library.BaseWindow";
                }
                else {
                    // GetField by name sees only public fields, which is why BaseWindow declares
                    // these fields public; inherited public instance fields are found on MyType.
                    System.Reflection.FieldInfo myVNum =
                        MyType.GetField("VNum");
                    System.Reflection.FieldInfo myComment =
                        MyType.GetField("Comment");
                    System.Reflection.FieldInfo myInfo =
                        MyType.GetField("Info");

                    // create an instance of the object
                    try {
                        // Needs a public parameterless constructor. Because the type is a WPF
                        // Window, construction must happen on an STA thread.
                        Object MyObject = Activator.CreateInstance(
                            MyType
                        );
                        
                        a_rtn["VNum"] = (string)myVNum.GetValue(MyObject);
                        a_rtn["Comment"] = (string)myComment.GetValue(MyObject);
                        // Info is merged into the same packet that already holds VNum and Comment.
                        // Failures in these reads and casts also land in the catch below and are
                        // reported as "Cannot make class".
                        a_rtn.Import((Packet)myInfo.GetValue(MyObject));

                    }
                    catch(Exception e) {
                        ErrMess = "Cannot make class \"" + a_name + "\"" +
                        " {" + e.GetBaseException().Message + "}";
                    }

                } // else
            } // try
            catch(Exception e) {
                // Besides load failures from AssemblyUtility.Get, this catches anything the type
                // checks throw. GetBaseException unwraps nested exceptions so that the innermost
                // message is reported.
                ErrMess = "Cannot load file \"" + a_path + "\"" +
                    " {" + e.GetBaseException().Message + "}";

            } // catch
            AppDomain.CurrentDomain.AssemblyResolve -= a_resolve.EventHandler;
            // An empty ErrMess means success, because each failure path above replaces it with
            // text. The original exception is not attached as an inner exception; only its message
            // survives.
            if (ErrMess.Length != 0) {
                throw new Exception(
                    "BaseWindowLoad.GetInfo" +
                    " - " + ErrMess
                );
            }
            return a_rtn;
        }

        /// <summary>
        /// StoreRemote cannot be chosen through this overload. The packets, canvas and list are
        /// fresh local objects that are never returned, so whatever the window writes into them is
        /// dropped; only DoWindow's result reaches the caller.
        /// </summary>
        public static bool? Invoke(string a_dir, string a_name,
            Window the_owner, bool store_local
        ) {
            BaseWindowMode the_mode;
            if (store_local) {
                the_mode = BaseWindowMode.StoreLocal ;
            }
            else {
                the_mode = BaseWindowMode.StoreNone  ;
            }
            Packet data_describe    = new Packet();
            Packet data_person      = new Packet();
            Packet data_in          = new Packet();
            Packet data_out         = new Packet();
            Packet data_optprint    = new Packet();
            Canvas my_canvas        = new Canvas();
            System.Collections.ArrayList my_graphs =
                new System.Collections.ArrayList();
            InitFile the_init = null;
            ProxySetup proxy_setup = null;
            StateList the_states = null;
            return Invoke(
                a_dir, a_name, the_owner, the_mode, data_describe,
                data_person, data_in, data_out, data_optprint, my_canvas,
                my_graphs, the_init, proxy_setup, the_states, null
            );
        }

        /// <summary>
        /// Passes null for f_action, so the window's DoAction keeps the null set by the BaseWindow
        /// constructor.
        /// </summary>
        public static bool? Invoke(
            string a_dir,
            string a_name,
            Window the_owner,
            BaseWindowMode the_mode       ,
            Packet  data_describe         ,
            Packet  data_person           ,
            Packet  data_in               ,
            Packet  data_out              ,
            Packet  data_optprint         ,
            Canvas  my_canvas             ,
            System.Collections.ArrayList my_graphs ,
            InitFile parent_init          ,
            ProxySetup proxy_setup        ,
            StateList the_states
        ) {
            return Invoke(
                a_dir, a_name, the_owner,
                the_mode, data_describe, data_person,
                data_in, data_out, data_optprint, my_canvas,
                my_graphs, parent_init, proxy_setup, the_states, null
            );
        }

        public static bool? Invoke(
            string a_dir,
            string a_name,
            Window the_owner,
            BaseWindowMode the_mode                  ,
            Packet  data_describe                    ,
            Packet  data_person                      ,
            Packet  data_in                          ,
            Packet  data_out                         ,
            Packet  data_optprint                    ,
            Canvas  my_canvas                        ,
            System.Collections.ArrayList my_graphs   ,
            InitFile parent_init                     ,
            ProxySetup proxy_setup                   ,
            StateList the_states                     ,
            CallbackBaseWindowAction   f_action
        ) {
            // Stays null when DoWindow itself returns null, since every error path throws instead
            // of returning.
            bool? rtn = null;
            string ErrMess   = string.Empty                         ;
            string a_file    = a_name + ".DLL"                      ;
            string a_loc     = a_name + "." + a_name                ;
            string a_path    = a_dir + a_file                       ;

            AssemblyResolve a_resolve = new AssemblyResolve(a_dir);
            AppDomain.CurrentDomain.AssemblyResolve += a_resolve.EventHandler;

            // load the assembly
            try {
                System.Reflection.Assembly MyAssembly =
                    AssemblyUtility.Get(a_path);

                // gets the specific class
                // a_loc = "Package.ClassName"
                Type MyType = MyAssembly.GetType(a_loc);

                if (MyType == null) {
                    ErrMess = "Cannot find class \"" + a_name + "\"" +
                        " in file \"" + a_path + "\"";
                }
                else if (MyType.BaseType.FullName != "Library.BaseWindow") {
                    ErrMess = "Class \"" + a_name +
                        "\" was not derived from Library.BaseWindow";
                }
                else {
                    System.Reflection.FieldInfo myVNum =
                        MyType.GetField("VNum");
                    System.Reflection.FieldInfo myComment =
                        MyType.GetField("Comment");
                    System.Reflection.FieldInfo myRPath =
                        MyType.GetField("RPath");
                    System.Reflection.FieldInfo myDoAction =
                        MyType.GetField("DoAction");
                    // GetMethod by name alone throws AmbiguousMatchException when the type has
                    // overloads named DoWindow, and that exception would surface through the outer
                    // catch as "Cannot load file".
                    System.Reflection.MethodInfo DoWindow =
                        MyType.GetMethod("DoWindow");

                    // create an instance of the object
                    try {
                        Object MyObject = Activator.CreateInstance(
                            MyType
                        );
                        
                        // Gives the instance the directory it was loaded from.
                        myRPath.SetValue(MyObject, a_dir);
                        // Overwrites DoAction only when a callback is supplied; otherwise the
                        // constructor's value stays.
                        if (f_action != null) {
                            myDoAction.SetValue(MyObject, f_action);
                        }

                        try {
                            // Reflection matches arguments by position, so this order must match
                            // DoWindow's parameter list exactly.
                            object [] args = {
                                the_owner       , the_mode      , data_describe ,
                                data_person     , data_in       , data_out      ,
                                data_optprint   , my_canvas     , my_graphs     ,
                                parent_init     , proxy_setup   , the_states
                            };
                            // Exceptions raised inside DoWindow arrive wrapped in
                            // TargetInvocationException; the catch uses GetBaseException to reach
                            // the window's own error. The boxed bool or null result casts directly
                            // to bool?.
                            rtn = (bool?)DoWindow.Invoke(MyObject, args);
                        }
                        catch(Exception e) {
                            // The instance already exists at this point, so its Comment and VNum
                            // are read into the message to identify which window failed.
                            ErrMess = "Error in class \"" + a_name + "\"" +
                            " (" + myComment.GetValue(MyObject).ToString() +
                            " Version " + myVNum.GetValue(MyObject).ToString() + ")" +
                            " {" + e.GetBaseException().Message + "}";
                        }

                    }
                    catch(Exception e) {
                        ErrMess = "Cannot make class \"" + a_name + "\"" +
                        " {" + e.GetBaseException().Message + "}";
                    }

                } // else
            } // try
            catch(Exception e) {
                ErrMess = "Cannot load file \"" + a_path + "\"" +
                    " {" + e.GetBaseException().Message + "}";

            } // catch
            // Detached before the possible throw so that a failing call does not leave the handler
            // attached.
            AppDomain.CurrentDomain.AssemblyResolve -= a_resolve.EventHandler;

            if (ErrMess.Length != 0) {
                throw new Exception(
                    "BaseWindowLoad.Invoke" +
                    " - " + ErrMess
                );
            }
            return rtn;
        }

    }

    /// <summary>
    /// Supplied to Invoke as f_action and stored in the window's DoAction field; the meaning of the
    /// command strings is not defined here.
    /// </summary>
    public delegate object CallbackBaseWindowAction(
        string Command
    );

    /// <summary>
    /// StoreNone is 0, and the others take 1 and 2 by implicit numbering. The Boolean Invoke
    /// overload maps true and false to StoreLocal and StoreNone.
    /// </summary>
    public enum BaseWindowMode {
        StoreNone       = 0 ,
        StoreLocal           ,
        StoreRemote
    }

    /// <summary>
    /// The loader checks for this exact full name and accesses these fields by name, so renaming
    /// the class or any field breaks loading.
    /// </summary>
    public class BaseWindow : Window {
        public string VNum;
        public string Comment;
        public Packet Info;
        public string RPath;
        public CallbackBaseWindowAction DoAction;

        /// <summary>
        /// GetInfo reads these values, so a subclass that sets nothing yields empty VNum and
        /// Comment and an empty Info packet.
        /// </summary>
        public BaseWindow() {
            VNum = string.Empty;
            Comment = string.Empty;
            Info = new Packet();
            RPath = string.Empty;
            DoAction = null;
        }

        /// <summary>
        /// Invoke finds this method on the loaded type and calls it by reflection, so a subclass
        /// override runs. The default returns null, which Invoke passes back unchanged.
        /// </summary>
        public virtual bool? DoWindow(
            Window          the_owner             ,
            BaseWindowMode  the_mode              ,
            Packet          data_describe              ,
            Packet          data_person                ,
            Packet          data_in                    ,
            Packet          data_out                   ,
            Packet          data_optprint              ,
            Canvas          my_canvas                  ,
            System.Collections.ArrayList my_graphs     ,
            InitFile        parent_init                ,
            ProxySetup      proxy_setup                ,
            StateList       the_states
        ) {
            return null;
        }

    }
}
