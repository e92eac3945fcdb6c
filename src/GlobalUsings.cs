// What the file-scoped command files (AuditCommand.cs, ContextExportCommand.cs, ...) use without a using.
// Revit's DB types are named one by one: the whole namespace would make Line, Arc, Color, Binding
// and the like ambiguous in the WPF and DXF files.
global using System;
global using System.Linq;
global using Autodesk.Revit.Attributes;
global using Autodesk.Revit.UI;
global using Autodesk.Revit.UI.Selection;
global using CategorySet = Autodesk.Revit.DB.CategorySet;
global using Ceiling = Autodesk.Revit.DB.Ceiling;
global using Element = Autodesk.Revit.DB.Element;
global using ElementSet = Autodesk.Revit.DB.ElementSet;
global using Floor = Autodesk.Revit.DB.Floor;
global using Reference = Autodesk.Revit.DB.Reference;
global using Wall = Autodesk.Revit.DB.Wall;
global using XYZ = Autodesk.Revit.DB.XYZ;
