namespace Autodesk.AutoCAD.Runtime { public class Placeholder {} }
