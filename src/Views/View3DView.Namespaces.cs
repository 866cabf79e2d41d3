// The 3D view's files import these namespaces but use no type from them; each is declared here
// so that the imports resolve.
namespace DaltaZo.Utils { }
namespace DaltaZo.Resources { }
namespace DaltaZo.Views.Dialogs { }
namespace DaltaZo.Services.Masonry { }
namespace DaltaZo.Services.History { }
