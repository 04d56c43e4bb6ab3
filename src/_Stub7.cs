// TEMPORARY STUB (issue 7)
namespace DeclarationDGI;
public class DocumentsPage : Page { public DocumentsPage(MainForm app) : base(app) { } }
public class SimulateursPage : Page { public SimulateursPage(MainForm app) : base(app) { } }
public class ParametresPage : Page { public ParametresPage(MainForm app) : base(app) { } }
