/*
 * Loads an assembly by reflection and builds an in-memory tree of assembly, module, namespace,
 * type and member nodes, along with a set of cross edges, then writes both to a new SQLite file.
 * Main drives the run. AnalyzeAssembly reads the IL of each declared method that has a body and
 * gets or creates nodes through the Get*Node methods. Those methods build parent chains top-down
 * and share the NestingDepth counter and the Edges dictionary. WriteDatabase must run after
 * analysis: it creates the tables, numbers nodes breadth-first from Root, writes attributes and
 * edges in one transaction, then adds indexes and closes the connection.
 */
using System;
using System.Collections.Generic;
using System.IO;
using System.Reflection;
using System.Data;
using System.Data.SQLite;
using System.Reflection.Emit;

namespace CallGraphExport
{
    /// <summary>
    /// Holds the graph under construction and the SQLite connection; one instance serves one
    /// analysis followed by one write.
    /// </summary>
    public class CallGraphBuilder
    {
        /// <summary>
        /// Top of the containment tree; AnalyzeAssembly creates it, and it must exist before any
        /// Get*Node call, since those methods hang nodes beneath it.
        /// </summary>
        public GraphNode Root;

        /// <summary>
        /// Opened by CreateDatabase and closed at the end of CreateIndexes; the insert methods
        /// expect it to be open.
        /// </summary>
        public SQLiteConnection Connection;

        /// <summary>
        /// Number of loader exceptions from the last module whose GetTypes failed; Main turns a
        /// nonzero value into exit code 3.
        /// </summary>
        protected int ErrorCount = 0;
        /// <summary>
        /// Depth of the nested Get*Node calls in progress: each call increments it, each normal
        /// return decrements it, and going past 60 throws, which bounds the base-type recursion.
        /// </summary>
        private int NestingDepth = 0;
        
        /// <summary>
        /// Non-containment edges keyed by the ordered (from, to) node pair, so each pair holds at
        /// most one edge and the first kind added for a pair is kept; containment edges are not
        /// stored here but derived from Parent links when writing.
        /// </summary>
        public Dictionary<KeyValuePair<GraphNode, GraphNode>, GraphEdge> Edges = new Dictionary<KeyValuePair<GraphNode, GraphNode>, GraphEdge>();

        public CallGraphBuilder()
        {
        }

        /// <summary>
        /// Inserts 100000 attribute rows with nids 1 through 100000, each with key typename and
        /// value Class, through one prepared command inside a single transaction; Connection must
        /// already be open, for example by CreateDatabase.
        /// </summary>
        public void InsertBenchmarkRows()
        {
            using (SQLiteTransaction transaction = this.Connection.BeginTransaction())
            {
                using (SQLiteCommand command = new SQLiteCommand(this.Connection))
                {
                    command.CommandText = "INSERT INTO nodeattrs (nid, key, value) VALUES (?,?,?)";
                    command.Parameters.Add(new SQLiteParameter());
                    command.Parameters.Add(new SQLiteParameter());
                    command.Parameters.Add(new SQLiteParameter());
                    for (int i = 0; i < 100000; i++)
                    {
                        command.Parameters[0].Value = i + 1;
                        command.Parameters[1].Value = "typename";
                        command.Parameters[2].Value = "Class";
                        command.ExecuteNonQuery();
                    }
                }
                // Until this commit none of the rows are durable; if an insert throws, the using
                // block disposes the transaction uncommitted and the rows are rolled back.
                transaction.Commit();
            }
        }

        /// <summary>
        /// Replaces any file at path with a fresh database holding three empty tables: edges, plus
        /// key/value attribute tables for nodes and edges. The connection stays open for the
        /// caller's inserts.
        /// </summary>
        public void CreateDatabase(string path)
        {
            try
            {
                // File.Delete does nothing when the file is absent, so only real failures, such as
                // a locked file, reach the handler, which wraps them with a hint.
                File.Delete(path);
            }
            catch (Exception innerException)
            {
                throw new Exception(
                    "Could not clear database (is it in use by another application?)", innerException);
            }
            // UseUTF16Encoding=False stores text as UTF-8.
            this.Connection = new SQLiteConnection("Data Source=" + path + "; UseUTF16Encoding=False");
            this.Connection.Open();
            // eid in edges is the integer primary key, while the attribute tables allow many rows
            // per id, one per key.
            string[] statements = new string[3]
            {
                "CREATE TABLE edges (eid INTEGER PRIMARY KEY, fromnid INTEGER, tonid INTEGER)", 
                "CREATE TABLE nodeattrs (nid INTEGER KEY, key STRING, value STRING, type STRING)", 
                "CREATE TABLE edgeattrs (eid INTEGER KEY, key STRING, value STRING, type STRING)"
            };
            foreach (string commandText in statements)
            {
                using (SQLiteCommand command = new SQLiteCommand(this.Connection))
                {
                    command.CommandText = commandText;
                    command.ExecuteNonQuery();
                }
            }
        }

        /// <summary>
        /// Adds lookup indexes once all rows are in, then closes Connection, so it has to be the
        /// last database step.
        /// </summary>
        private void CreateIndexes()
        {
            string[] statements = new string[5]
            {
                "CREATE INDEX index_edge_eid ON edges (eid)", 
                "CREATE INDEX index_edge_fromnid ON edges (fromnid)", 
                "CREATE INDEX index_edge_tonid ON edges (tonid)", 
                "CREATE INDEX index_nodeattrs_nid ON nodeattrs (nid)", 
                "CREATE INDEX index_edgeattrs_eid ON edgeattrs (eid)"
            };
            foreach (string commandText in statements)
            {
                using (SQLiteCommand command = new SQLiteCommand(this.Connection))
                {
                    command.CommandText = commandText;
                    command.ExecuteNonQuery();
                }
            }
            this.Connection.Close();
        }

        /// <summary>
        /// Returns the child of Root named by the assembly's full name, creating it on first
        /// request with type, icon and filename attributes; later calls for the same assembly
        /// return that same node.
        /// </summary>
        public GraphNode GetAssemblyNode(Assembly assembly)
        {
            // Every Get*Node method brackets its work with this increment and the decrement before
            // return, so the limit counts the whole chain of nested calls.
            this.NestingDepth++;
            if (this.NestingDepth > 60)
            {
                throw new Exception("m_NestingCount");
            }
            GraphNode node = this.Root;
            string name = assembly.FullName;
            if (name == null || name == "")
            {
                throw new Exception("s == \"\"");
            }
            if (!this.Root.Children.ContainsKey(name))
            {
                GraphNode child = new GraphNode(name, node, 0);
                child.Attributes["type"] = "Assembly";
                child.Attributes["_icon"] = "assembly";
                // EscapedCodeBase is the location the assembly was loaded from, in URI form.
                child.Attributes["filename"] = assembly.EscapedCodeBase;
            }
            // The lookup reads back a freshly created node at once, so a new GraphNode is expected
            // to register itself in its parent's Children under its name.
            node = node.Children[name];
            this.NestingDepth--;
            return node;
        }

        /// <summary>
        /// Resolves the module's assembly node first, then gets or creates the module beneath it,
        /// so a module node sits under its assembly, or under Root when Assembly is null.
        /// </summary>
        public GraphNode GetModuleNode(Module module)
        {
            this.NestingDepth++;
            if (this.NestingDepth > 60)
            {
                throw new Exception("m_NestingCount");
            }
            GraphNode node = (module.Assembly == null) ? this.Root : this.GetAssemblyNode(module.Assembly);
            string name = module.Name;
            if (name == null || name == "")
            {
                throw new Exception("s == \"\"");
            }
            if (!node.Children.ContainsKey(name))
            {
                GraphNode child = new GraphNode(name, node, 0);
                child.Attributes["type"] = "Module";
                child.Attributes["_icon"] = "module";
            }
            node = node.Children[name];
            this.NestingDepth--;
            return node;
        }

        /// <summary>
        /// Builds the path assembly, module, one node per namespace segment, then the type itself,
        /// creating whatever is missing, and returns the type node. With includeBaseTypes it also
        /// recurses up the base chain and adds a baseclass edge from each type to its base.
        /// </summary>
        public GraphNode GetTypeNode(Type type, bool includeBaseTypes)
        {
            this.NestingDepth++;
            if (this.NestingDepth > 60)
            {
                throw new Exception("m_NestingCount");
            }
            GraphNode node = (type.Module == null) ? this.Root : this.GetModuleNode(type.Module);
            if (type.Namespace != null)
            {
                // Splitting on Type.Delimiter turns System.Collections.Generic into the nodes
                // System, Collections and Generic, each of kind 1.
                foreach (string part in type.Namespace.Split(Type.Delimiter))
                {
                    if (!node.Children.ContainsKey(part))
                    {
                        GraphNode namespaceNode = new GraphNode(part, node, 1);
                        namespaceNode.Attributes["type"] = "Namespace";
                        namespaceNode.Attributes["_icon"] = "namespace";
                    }
                    node = node.Children[part];
                }
            }
            string name = type.Name;
            if (type.GetGenericArguments() != null)
            {
                Type[] genericArguments = type.GetGenericArguments();
                if (genericArguments.Length > 0)
                {
                    // For a generic type the backtick arity is replaced by the argument full
                    // names, which are joined with no separator: List`1 over Int32 becomes
                    // List<System.Int32>, and Dictionary`2 over String and Int32 becomes
                    // Dictionary<System.StringSystem.Int32>.
                    int tickIndex = name.LastIndexOf('`');
                    if (tickIndex != -1)
                    {
                        name = name.Remove(tickIndex);
                        name += "<";
                        foreach (Type genericArgument in genericArguments)
                        {
                            name += genericArgument.FullName;
                        }
                        name += ">";
                    }
                }
            }
            if (name == null || name == "")
            {
                throw new Exception("s == \"\"");
            }
            // Attributes are set only when the node is new; later calls for a type already present
            // keep the first set.
            if (!node.Children.ContainsKey(name))
            {
                GraphNode child = new GraphNode(name, node, 2);
                // The checks run in order and the first match wins. Arrays also report IsClass, so
                // the array test has to come first, and structs that are not primitive fall
                // through to Type.
                if (type.IsArray)
                {
                    child.Attributes["type"] = "Array";
                }
                else if (type.IsEnum)
                {
                    child.Attributes["type"] = "Enum";
                }
                else if (type.IsClass)
                {
                    child.Attributes["type"] = "Class";
                }
                else if (type.IsInterface)
                {
                    child.Attributes["type"] = "Interface";
                }
                else if (type.IsPrimitive)
                {
                    child.Attributes["type"] = "Primitive";
                }
                else
                {
                    child.Attributes["type"] = "Type";
                }
                child.Attributes["_icon"] = "class";
                child.Attributes["isGenericType"] = type.IsGenericType;
                string modifiers = "";
                // Any type whose IsPublic is false is labeled private, and visible is appended
                // when IsVisible holds, so a top-level public type ends up as public visible.
                if (type.IsPublic)
                {
                    modifiers += "public ";
                }
                else
                {
                    modifiers += "private ";
                }
                if (type.IsVisible)
                {
                    modifiers += "visible ";
                }
                modifiers = modifiers.Trim();
                child.Attributes["accessmodifier"] = modifiers;
                if (type.HasElementType)
                {
                    // The element Type object itself, not its name, is stored as the attribute
                    // value.
                    child.Attributes["elementtype"] = type.GetElementType();
                }
                child.Attributes["fullname"] = type.FullName;
            }
            node = node.Children[name];
            // The BaseType != type test stops a type from being linked to itself, and the chain
            // ends at System.Object, whose base is null. Each level of recursion stays inside this
            // call, which is what the depth limit of 60 bounds.
            if (includeBaseTypes && type.BaseType != null && type.BaseType != type)
            {
                GraphNode baseNode = this.GetTypeNode(type.BaseType, includeBaseTypes);
                KeyValuePair<GraphNode, GraphNode> key = new KeyValuePair<GraphNode, GraphNode>(node, baseNode);
                if (!this.Edges.ContainsKey(key))
                {
                    GraphEdge edge = new GraphEdge(node, baseNode);
                    edge.Attributes["type"] = "baseclass";
                    this.Edges[key] = edge;
                }
            }
            this.NestingDepth--;
            return node;
        }

        /// <summary>
        /// Gets or creates the node for a member under its declaring type, renaming accessors and
        /// backing fields so they group as properties. Returns null for members that report
        /// TypeInfo, and callers skip that null.
        /// </summary>
        public GraphNode GetMemberNode(MemberInfo member)
        {
            MemberTypes memberType = member.MemberType;
            if (memberType == MemberTypes.TypeInfo)
            {
                return null;
            }
            this.NestingDepth++;
            if (this.NestingDepth > 60)
            {
                throw new Exception("m_NestingCount");
            }
            // Declaring types are resolved with base types, so every member also pulls in its
            // type's inheritance chain and its baseclass edges.
            GraphNode node = (member.DeclaringType == null) ? this.Root : this.GetTypeNode(member.DeclaringType, true);
            string name = member.Name;
            // Compiler backing fields named like <Count>k__BackingField are reduced to Count and
            // treated as properties.
            if (name.StartsWith("<") && name.Contains(">k__"))
            {
                int start = name.IndexOf("<") + 1;
                name = name.Substring(start, name.IndexOf(">k__") - start);
                memberType = MemberTypes.Property;
            }
            // Special-name get_ and set_ methods lose their four-character prefix and count as
            // properties, so get_Count becomes Count.
            if (member is MethodBase && (member as MethodBase).IsSpecialName 
                && (name.StartsWith("set_") || name.StartsWith("get_")))
            {
                name = name.Remove(0, 4);
                memberType = MemberTypes.Property;
            }

            // Methods get a parameter list of short type names: set_Count taking an Int32 becomes
            // Count(Int32), and get_Count becomes Count(). Overloads whose parameter types share
            // short names map to one node.
            if (member is MethodBase)
            {
                 name += "(";
                 foreach (ParameterInfo parameterInfo in (member as MethodBase).GetParameters())
                 {
                     name = name + parameterInfo.ParameterType.Name + ",";
                 }
                 name = name.TrimEnd(new char[] {','});
                 name += ")";
            }
            if (name == null || name == "")
            {
                throw new Exception("s == \"\"");
            }
            // Member attributes, kind and icon are set only when the node is created.
            if (!node.Children.ContainsKey(name))
            {
                // The kind given here is provisional; it is overwritten below from memberType.
                GraphNode child = new GraphNode(name, node, 4);
                string iconVisibility = "";
                if (member is MethodBase)
                {
                    MethodBase methodBase = member as MethodBase;
                    string callModifiers = "";
                    if (methodBase.IsStatic)
                    {
                        callModifiers += "static ";
                    }
                    if (methodBase.IsVirtual)
                    {
                        callModifiers += "virtual ";
                    }
                    if (methodBase.IsFinal)
                    {
                        callModifiers += "final ";
                    }
                    if (methodBase.IsAbstract)
                    {
                        callModifiers += "abstract ";
                    }
                    callModifiers = callModifiers.Trim();
                    child.Attributes["callmodifier"] = callModifiers;
                    string accessModifiers = "";
                    // The access checks are independent, and the last true one sets
                    // iconVisibility, with internal members using the private icon.
                    if (methodBase.IsPublic)
                    {
                        accessModifiers += "public ";
                        iconVisibility = "public";
                    }
                    if (methodBase.IsFamily)
                    {
                        accessModifiers += "protected ";
                        iconVisibility = "protected";
                    }
                    if (methodBase.IsAssembly)
                    {
                        accessModifiers += "internal ";
                        iconVisibility = "private";
                    }
                    if (methodBase.IsPrivate)
                    {
                        accessModifiers += "private ";
                        iconVisibility = "private";
                    }
                    accessModifiers = accessModifiers.Trim();
                    child.Attributes["accessmodifier"] = accessModifiers;
                    child.Attributes["parametercount"] = methodBase.GetParameters().Length;
                    // Abstract and extern methods have no body, so variablecount is set only when
                    // a body exists.
                    if (methodBase.GetMethodBody() != null)
                    {
                        child.Attributes["variablecount"] = methodBase.GetMethodBody().LocalVariables.Count;
                    }
                    // These counters start at zero and are incremented in place by
                    // AnalyzeAssembly, which casts them back to int, and they exist only on method
                    // and constructor nodes.
                    child.Attributes["complexity"] = 0;
                    child.Attributes["castclasscount"] = 0;
                    child.Attributes["throwcount"] = 0;
                }
                else if (member is FieldInfo)
                {
                    FieldInfo fieldInfo = member as FieldInfo;
                    string accessModifiers = "";
                    if (fieldInfo.IsPublic)
                    {
                        accessModifiers += "public ";
                        iconVisibility = "public";
                    }
                    if (fieldInfo.IsFamily)
                    {
                        accessModifiers += "protected ";
                        iconVisibility = "protected";
                    }
                    if (fieldInfo.IsAssembly)
                    {
                        accessModifiers += "internal ";
                        iconVisibility = "private";
                    }
                    if (fieldInfo.IsPrivate)
                    {
                        accessModifiers += "private ";
                        iconVisibility = "private";
                    }
                    accessModifiers = accessModifiers.Trim();
                    child.Attributes["accessmodifier"] = accessModifiers;
                }
                // Records the adjusted memberType, so accessor methods and backing fields are
                // labeled Property.
                child.Attributes["type"] = memberType.ToString();
                // Kinds 4 to 7 set the child order in WriteDatabase: methods and constructors
                // first, then properties, then fields, then any other member.
                if (memberType == MemberTypes.Method || memberType == MemberTypes.Constructor)
                {
                    child.Kind = 4;
                }
                else if (memberType == MemberTypes.Property)
                {
                    child.Kind = 5;
                }
                else if (memberType == MemberTypes.Field)
                {
                    child.Kind = 6;
                }
                else
                {
                    child.Kind = 7;
                }
                // Icon names join the kind and the visibility, such as method_public or
                // field_private; a property built from a private backing field gets
                // property_private, and constructors share the method icons.
                if (memberType == MemberTypes.Field 
                    || memberType == MemberTypes.Property 
                    || memberType == MemberTypes.Method)
                {
                    child.Attributes["_icon"] = memberType.ToString().ToLower() + "_" + iconVisibility;
                }
                else if (memberType == MemberTypes.Constructor)
                {
                    child.Attributes["_icon"] = "method_" + iconVisibility;
                }
                else
                {
                    child.Attributes["_icon"] = "questionmark";
                }
            }
            node = node.Children[name];
            this.NestingDepth--;
            return node;
        }

        /// <summary>
        /// Builds a space-separated label of module name, namespace, type name and member name, for
        /// example Lib.dll System.Text StringBuilder Append.
        /// </summary>
        public string DescribeMember(MemberInfo member)
        {
            return (member.Module.Name 
                + " " + member.DeclaringType.Namespace 
                + " " + member.DeclaringType.Name 
                + " " + member.Name);
        }


        public void VisitType(Type type)
        {
        }

        /// <summary>
        /// Loads the assembly at path and resets Root. For each module it walks the own methods of
        /// each type that is not an open generic definition, reading their IL to count casts,
        /// throws and branches and to add call, field-access and uses_type edges.
        /// </summary>
        public void AnalyzeAssembly(string path)
        {
            this.Root = new GraphNode("NorviRo dataset", null, 0);
            this.Root.Attributes["_icon"] = "database";
            this.Root.Attributes["_autodisablewhenexpanded"] = 1;
            Assembly assembly = Assembly.LoadFrom(path);
            foreach (Module module in assembly.GetModules())
            {
                Type[] types = null;
                try
                {
                    // When some types fail to load, GetTypes throws, and ex.Types holds the
                    // loadable ones with nulls in place of the rest; the null check below skips
                    // those.
                    types = module.GetTypes();
                }
                catch (ReflectionTypeLoadException ex)
                {
                    // The count is assigned, not added, so only the last failing module's count
                    // remains.
                    this.ErrorCount = ex.LoaderExceptions.Length;
                    types = ex.Types;
                }
                foreach (Type type in types)
                {
                    // Open generic definitions are skipped, and their methods are not walked.
                    if (type == null || type.IsGenericTypeDefinition)
                    {
                        continue;
                    }
                    // DeclaredOnly keeps inherited methods out, so each method is visited once
                    // under its own type. GetMethods does not return constructors, so they appear
                    // only as callees.
                    MethodInfo[] methods = type.GetMethods(
                        BindingFlags.Public
                        | BindingFlags.NonPublic
                        | BindingFlags.Instance
                        | BindingFlags.Static
                        | BindingFlags.DeclaredOnly);
                    foreach (MethodInfo methodInfo in methods)
                    {
                        MethodBody methodBody = methodInfo.GetMethodBody();
                        // Abstract, extern and other bodiless methods have no IL to read.
                        if (methodBody == null)
                        {
                            continue;
                        }
                        GraphNode methodNode = this.GetMemberNode(methodInfo);
                        if (methodNode == null)
                        {
                            continue;
                        }
                        foreach (ILInstruction instruction in new MethodBodyReader(methodInfo))
                        {
                            if (instruction.OpCode == OpCodes.Castclass)
                            {
                                methodNode.Attributes["castclasscount"] = (int)methodNode.Attributes["castclasscount"] + 1;
                            }
                            if (instruction.OpCode == OpCodes.Throw)
                            {
                                methodNode.Attributes["throwcount"] = (int)methodNode.Attributes["throwcount"] + 1;
                            }
                            // Switch is tested before the general branch case, so a switch adds
                            // its target count rather than one: two if branches plus a three-way
                            // switch give complexity 5.
                            if (instruction.OpCode == OpCodes.Switch)
                            {
                                if (instruction is SwitchInstruction)
                                {
                                    methodNode.Attributes["complexity"] = (int)methodNode.Attributes["complexity"] + (instruction as SwitchInstruction).Targets.Length;
                                }
                            }
                            else if (instruction.OpCode.FlowControl == FlowControl.Cond_Branch)
                            {
                                methodNode.Attributes["complexity"] = (int)methodNode.Attributes["complexity"] + 1;
                            }
                            if (instruction is MethodCallInstruction)
                            {
                                // The caller's type and method generic arguments are passed so
                                // that tokens referring to generic parameters resolve in the
                                // caller's context.
                                MethodBase methodBase = methodInfo.Module.ResolveMethod(
                                    (instruction as MethodCallInstruction).Token, 
                                    methodInfo.DeclaringType.GetGenericArguments(), 
                                    methodInfo.GetGenericArguments());
                                // Callees without a declaring type, such as module-level
                                // functions, get no node or edge.
                                if (methodBase.DeclaringType != null)
                                {
                                    GraphNode calleeNode = this.GetMemberNode(methodBase);
                                    if (calleeNode != null)
                                    {
                                        KeyValuePair<GraphNode, GraphNode> callKey = new KeyValuePair<GraphNode, GraphNode>(methodNode, calleeNode);
                                        if (!this.Edges.ContainsKey(callKey))
                                        {
                                            GraphEdge callEdge = new GraphEdge(methodNode, calleeNode);
                                            callEdge.Attributes["type"] = "call";
                                            this.Edges[callKey] = callEdge;
                                        }
                                        // A call into another type also links the caller to that
                                        // type with a uses_type edge, built without base types;
                                        // calls within the caller's own type add only the call
                                        // edge.
                                        if (methodInfo.DeclaringType != methodBase.DeclaringType)
                                        {
                                            GraphNode calleeTypeNode = this.GetTypeNode(methodBase.DeclaringType, false);
                                            if (calleeTypeNode != null)
                                            {
                                                KeyValuePair<GraphNode, GraphNode> calleeTypeKey = new KeyValuePair<GraphNode, GraphNode>(methodNode, calleeTypeNode);
                                                if (!this.Edges.ContainsKey(calleeTypeKey))
                                                {
                                                    GraphEdge calleeTypeEdge = new GraphEdge(methodNode, calleeTypeNode);
                                                    this.Edges[calleeTypeKey] = calleeTypeEdge;
                                                    calleeTypeEdge.Attributes["type"] = "uses_type";
                                                }
                                            }
                                        }
                                    }
                                }
                            }
                            else if (instruction is FieldAccessInstruction)
                            {
                                // Field tokens resolve the same way as method tokens, and the
                                // resolved field's node gets a fieldacccess edge from the method.
                                FieldInfo fieldInfo = methodInfo.Module.ResolveField(
                                    (instruction as FieldAccessInstruction).Token, 
                                    methodInfo.DeclaringType.GetGenericArguments(), 
                                    methodInfo.GetGenericArguments());
                                GraphNode fieldNode = this.GetMemberNode(fieldInfo);
                                if (fieldNode != null)
                                {
                                    // This test and the matching one below keep a node from
                                    // linking to itself.
                                    if (methodNode != fieldNode)
                                    {
                                        KeyValuePair<GraphNode, GraphNode> fieldKey = new KeyValuePair<GraphNode, GraphNode>(methodNode, fieldNode);
                                        if (!this.Edges.ContainsKey(fieldKey))
                                        {
                                            GraphEdge fieldEdge = new GraphEdge(methodNode, fieldNode);
                                            this.Edges[fieldKey] = fieldEdge;
                                            fieldEdge.Attributes["type"] = "fieldacccess";
                                        }
                                    }
                                    if (fieldInfo.DeclaringType != null && methodInfo.DeclaringType != fieldInfo.DeclaringType)
                                    {
                                        GraphNode fieldTypeNode = this.GetTypeNode(fieldInfo.DeclaringType, false);
                                        if (fieldTypeNode != null && methodNode != fieldTypeNode)
                                        {
                                            KeyValuePair<GraphNode, GraphNode> fieldTypeKey = new KeyValuePair<GraphNode, GraphNode>(methodNode, fieldTypeNode);
                                            if (!this.Edges.ContainsKey(fieldTypeKey))
                                            {
                                                GraphEdge fieldTypeEdge = new GraphEdge(methodNode, fieldTypeNode);
                                                this.Edges[fieldTypeKey] = fieldTypeEdge;
                                                fieldTypeEdge.Attributes["type"] = "uses_type";
                                            }
                                        }
                                    }
                                }
                            }

                        }
                    }
                }
            }
        }

        /// <summary>
        /// Needs AnalyzeAssembly to have run first. Writes each tree node's attributes and an
        /// inclusion edge to its parent in breadth-first order, then every entry of Edges, all in
        /// one transaction, and finally adds indexes and closes the database.
        /// </summary>
        private void WriteDatabase(string path)
        {
            this.CreateDatabase(path);
            // Node ids start at 100, so Root is 100 and its first child 101. Edge ids start at 1
            // and continue from the inclusion edges into the Edges entries.
            int nodeId = 100;
            int edgeId = 1;
            Queue<GraphNode> queue = new Queue<GraphNode>();
            queue.Enqueue(this.Root);
            using (SQLiteTransaction transaction = this.Connection.BeginTransaction())
            {
                using (SQLiteCommand command = new SQLiteCommand(this.Connection))
                {
                    // Three positional parameters are created once and reused by every insert;
                    // only their values and the command text change.
                    command.Parameters.Add(new SQLiteParameter());
                    command.Parameters.Add(new SQLiteParameter());
                    command.Parameters.Add(new SQLiteParameter());
                    while (queue.Count != 0)
                    {
                        GraphNode node = queue.Dequeue();
                        // Ids are assigned on dequeue, and a parent is always dequeued before its
                        // children, so node.Parent.Id is already set when the inclusion edge is
                        // written.
                        node.Id = nodeId;
                        nodeId++;
                        foreach (KeyValuePair<string, object> attribute in node.Attributes)
                        {
                            command.CommandText = "INSERT INTO nodeattrs (nid, key, value) VALUES (?,?,?)";
                            command.Parameters[0].Value = node.Id;
                            command.Parameters[1].Value = attribute.Key;
                            command.Parameters[2].Value = attribute.Value;
                            command.ExecuteNonQuery();
                        }
                        if (node.Parent != null)
                        {
                            command.CommandText = "INSERT INTO edges (eid, fromnid, tonid) VALUES (?,?,?)";
                            command.Parameters[0].Value = edgeId;
                            command.Parameters[1].Value = node.Parent.Id;
                            command.Parameters[2].Value = node.Id;
                            command.ExecuteNonQuery();
                            command.CommandText = "INSERT INTO edgeattrs (eid, key, value) VALUES (?,?,?)";
                            command.Parameters[0].Value = edgeId;
                            command.Parameters[1].Value = "type";
                            command.Parameters[2].Value = "inclusion";
                            command.ExecuteNonQuery();
                            edgeId++;
                        }
                        // Children are queued grouped by Kind 0 to 7 and sorted by name within a
                        // kind, which fixes their id order: namespaces before types, and methods
                        // before properties and fields. A child whose kind is outside this range
                        // is never queued or written.
                        for (int i = 0; i < 8; i++)
                        {
                            SortedList<string, GraphNode> sortedList = new SortedList<string, GraphNode>();
                            foreach (KeyValuePair<string, GraphNode> child in node.Children)
                            {
                                if (child.Value.Kind == i)
                                {
                                    sortedList.Add(child.Key, child.Value);
                                }
                            }
                            foreach (GraphNode child in sortedList.Values)
                            {
                                queue.Enqueue(child);
                            }
                        }
                    }
                    // Edges are written only after the whole tree is numbered, so both endpoint
                    // Ids are already assigned.
                    foreach (GraphEdge edge in this.Edges.Values)
                    {
                        command.CommandText = "INSERT INTO edges (eid, fromnid, tonid) VALUES (?,?,?)";
                        command.Parameters[0].Value = edgeId;
                        command.Parameters[1].Value = edge.From.Id;
                        command.Parameters[2].Value = edge.To.Id;
                        command.ExecuteNonQuery();
                        // The command text is set once per edge and reused for each of its
                        // attribute rows.
                        command.CommandText = "INSERT INTO edgeattrs (eid, key, value) VALUES (?,?,?)";
                        foreach (KeyValuePair<string, object> attribute in edge.Attributes)
                        {
                            command.Parameters[0].Value = edgeId;
                            command.Parameters[1].Value = attribute.Key;
                            command.Parameters[2].Value = attribute.Value;
                            command.ExecuteNonQuery();
                        }
                        edgeId++;
                    }
                }
                transaction.Commit();
            }
            // CreateIndexes runs after the commit and closes Connection.
            this.CreateIndexes();
        }

        /// <summary>
        /// Takes the assembly path and the output database path. Exit codes are 1 when analysis
        /// fails, 2 when writing fails, 3 when the file was written but some types failed to load,
        /// and 0 otherwise.
        /// </summary>
        public static int Main(string[] args)
        {
            // With fewer than two arguments it only shows a message box and returns 0.
            if (args.Length < 2)
            {
                System.Windows.Forms.MessageBox.Show("Copyright 2009 NorviRo B.V.\n");
                return 0;
            }
            CallGraphBuilder builder;
            try
            {
                builder = new CallGraphBuilder();
                builder.AnalyzeAssembly(args[0]);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Could not read assembly.\n" + ex);
                return 1;
            }
            try
            {
                builder.WriteDatabase(args[1]);
            }
            catch (Exception ex)
            {
                Console.WriteLine("Could not write output file.\n" + ex);
                return 2;
            }
            // Loader errors do not stop output: the database is written first, and the failure
            // shows only in the exit code.
            if (builder.ErrorCount != 0)
            {
                return 3;
            }
            return 0;
        }
    }
}
