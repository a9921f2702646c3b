/*
 * Parses backend console output into progress reports while it is still streaming.
 * BackendOutputBuffer gathers characters into lines and passes each finished line to the output
 * callback. Whenever a '#', '|' or '%' arrives, it parses the partial line again, so a bar drawn
 * without a line break still updates live.
 */
using System;
using System.IO;
using System.Text;
using System.Text.RegularExpressions;

namespace TALVELIA {
/// <summary>
/// Accepts Writing or Reading bars. An explicit percent over 100 returns null; without one, each
/// '#' counts 2%, capped at 100.
/// </summary>
internal sealed class BackendProgress{private static readonly Regex bar=new Regex("^\\s*(Writing|Reading)\\s*\\|\\s*([# -]*)(?:\\|\\s*([0-9]{1,3})%)?",RegexOptions.IgnoreCase|RegexOptions.CultureInvariant);public UpgradeStage Stage;public int Percent;public static BackendProgress Parse(string line){Match match=bar.Match(line);if(!match.Success)return null;int percent;if(match.Groups[3].Success){if(!int.TryParse(match.Groups[3].Value,out percent)||percent>100)return null;}else{percent=0;foreach(char value in match.Groups[2].Value)if(value=='#')percent+=2;percent=Math.Min(100,percent);}return new BackendProgress{Stage=string.Equals(match.Groups[1].Value,"Writing",StringComparison.OrdinalIgnoreCase)?UpgradeStage.Writing:UpgradeStage.Verifying,Percent=percent};}}
internal sealed class BackendOutputBuffer {
 /// <summary>
 /// lastStage and lastPercent suppress repeated reports; lastPercent starts at -1, so the first
 /// parsed report always goes out.
 /// </summary>
 readonly Action<string> output; readonly Action<BackendProgress> progress; readonly StringBuilder line=new StringBuilder(); UpgradeStage lastStage; int lastPercent=-1;
 public BackendOutputBuffer(Action<string> output,Action<BackendProgress> progress){this.output=output;this.progress=progress;}
 public void Feed(char value){
  if(value=='\r'||value=='\n'){Flush();return;}
  line.Append(value);
  if(progress!=null&&(value=='#'||value=='|'||value=='%')){BackendProgress update=BackendProgress.Parse(line.ToString());if(update!=null&&(update.Stage!=lastStage||update.Percent!=lastPercent)){lastStage=update.Stage;lastPercent=update.Percent;progress(update);}}
  // A very long line with no ending is flushed at 65536 characters.
  if(line.Length>=65536)Flush();
 }
 public void Flush(){
  if(line.Length==0)return;string text=line.ToString();line.Length=0;output(text);
 }
 /// <summary>
 /// Reads to the end of the stream, then flushes any unterminated last line.
 /// </summary>
 public void Read(TextReader reader){int value;while((value=reader.Read())>=0)Feed((char)value);Flush();}
}
}
