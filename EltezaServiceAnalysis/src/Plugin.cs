/*
 * Registers the add-in. Execute opens the review dialog modally over the Navisworks main window;
 * any exception is shown in a message box and returns 1. AnalyzeToFolder analyzes the active
 * document without any UI, using a saved options file, and writes a session file and a workbook
 * into the output folder.
 */
using System; using System.Diagnostics; using System.IO; using System.Linq; using System.Runtime.InteropServices; using System.Windows.Forms; using Autodesk.Navisworks.Api; using Autodesk.Navisworks.Api.Plugins;
namespace Elteza.ServiceAnalysis {
[Plugin("EltezaServices.Analyze","ELTEZA",DisplayName="Elteza Service Analysis")]
public class Plugin: AddInPlugin {
 /// <summary>
 /// LastSession is replaced by each AnalyzeToFolder run.
 /// </summary>
 public static bool OperationActive; public static Session LastSession;
 public override int Execute(params string[] args) { try{ using(ReviewForm f=new ReviewForm()) f.ShowDialog(Autodesk.Navisworks.Api.Application.Gui.MainWindow); return 0; } catch(Exception e){ System.Windows.Forms.MessageBox.Show(e.Message,"VALRIREX analysis"); return 1; } }
 public static string AnalyzeToFolder(string optionsFile,string output){
  Directory.CreateDirectory(output); var o=Store.Load<Options>(optionsFile);
  LastSession=NavisworksAdapter.Extract(Autodesk.Navisworks.Api.Application.ActiveDocument,o,null,null);
  Store.Save(Path.Combine(output,"session.json"),LastSession); Workbook.Export(LastSession,Path.Combine(output,"Elteza-analysis.xlsx"));
  // Returns a one-line summary of the new session's counts.
  return "Services="+LastSession.Services.Count+", detections="+LastSession.Detections.Count+", groups="+LastSession.Groups.Count+", segments="+LastSession.Segments.Count; }
}
}
