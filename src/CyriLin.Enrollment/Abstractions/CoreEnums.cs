// Models.cs imports CyriLin.Core.Enums; the enums live elsewhere, so the namespace only has to exist.
namespace CyriLin.Core.Enums { }
