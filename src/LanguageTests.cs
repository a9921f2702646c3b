/*
 * Runs each HubForm self-check on its own STA thread, as Windows Forms requires, with the form
 * built in test mode for a scene. The worker stores any exception in a local, and the caller waits
 * up to 20 seconds for it. A timeout or a stored failure is turned into a new exception, with the
 * captured one as inner exception. All five methods follow this pattern and differ only in the
 * assertion called and the scene used.
 */
using System;using System.Threading;using System.Windows.Forms;
namespace TALVELIA{internal static class LanguageTests{
public static void CheckFirmwareFlow(byte[] raw,bool english){Exception failure=null;var thread=new Thread(()=>{try{using(var form=new HubForm(true,"nano"))form.AssertFirmwareFlow(raw,english);}catch(Exception e){failure=e;}});
// When Join times out, the worker may still be running; the method throws without waiting further.
// failure is read only after a successful Join.
thread.SetApartmentState(ApartmentState.STA);thread.Start();if(!thread.Join(20000))throw new Exception("Firmware display test timed out");if(failure!=null)throw new Exception("Firmware display test failed",failure);}
/// <summary>
/// Here the scene argument both builds the form and selects the preview, while the other checks
/// always use "nano".
/// </summary>
public static void CheckProgress(string scene){Exception failure=null;var thread=new Thread(()=>{try{using(var form=new HubForm(true,scene))form.AssertProgressPreview(scene);}catch(Exception e){failure=e;}});
thread.SetApartmentState(ApartmentState.STA);thread.Start();if(!thread.Join(20000))throw new Exception("Progress UI test timed out");if(failure!=null)throw new Exception("Progress UI test failed",failure);}
public static void CheckLayout(){Exception failure=null;var thread=new Thread(()=>{try{using(var form=new HubForm(true,"nano"))form.AssertBufferedLayout();}catch(Exception e){failure=e;}});
thread.SetApartmentState(ApartmentState.STA);thread.Start();if(!thread.Join(20000))throw new Exception("Buffered layout test timed out");if(failure!=null)throw new Exception("Buffered layout test failed",failure);}
public static void CheckChrome(){Exception failure=null;var thread=new Thread(()=>{try{using(var form=new HubForm(true,"nano"))form.AssertWindowChrome();}catch(Exception e){failure=e;}});
thread.SetApartmentState(ApartmentState.STA);thread.Start();if(!thread.Join(20000))throw new Exception("Window chrome test timed out");if(failure!=null)throw new Exception("Window chrome test failed",failure);}
public static void CheckForm(byte[] raw){Exception failure=null;var thread=new Thread(()=>{try{using(var form=new HubForm(true,"nano"))form.AssertLanguageSwitch(raw);}catch(Exception e){failure=e;}});
thread.SetApartmentState(ApartmentState.STA);thread.Start();if(!thread.Join(20000))throw new Exception("Language UI test timed out");if(failure!=null)throw new Exception("Language UI test failed",failure);}}}
