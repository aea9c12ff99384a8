/*
 * Namespaces that PauseScreenManager imports and uses nothing from (AS2.API, AS2.RuntimeData,
 * AS2.UserInterface, ShieldSurfer_II.SS2Messenger.Messages); they are declared so that its usings resolve.
 */
namespace AS2.API { }
namespace AS2.RuntimeData { }
namespace AS2.UserInterface { }
namespace ShieldSurfer_II.SS2Messenger.Messages { }
