/*
 * Runs a WPF dialog that registers a patient with MoH by foreign identity document, or saves a MoH
 * number already obtained, and records success in Saved. On Loaded, Load prefills the fields from
 * DocApi.MohPnGet. Clicking the accent button runs Register, which posts the fields through
 * DocApi.MohPnSave. The outcome is then shown in the _reply box and the _msg line. Both calls use
 * the patient id given to the constructor, and _busy keeps a second click from sending again while
 * a request is pending.
 */
using System.Linq;using System.Net.Http;using System.Text;using System.Text.Json;using System.Windows;using System.Windows.Controls;using System.Windows.Input;using System.Windows.Media;
namespace brariNia;
public class ErxForeignPnWindow:Window{
 /// <summary>
 /// _uid is the patient id both API calls use. _manual holds an optional MoH number; when it is
 /// filled, Register skips validation and confirmation and only saves.
 /// </summary>
 private readonly long _uid;private readonly TextBox _name=Tb(),_docNo=Tb(),_manual=Tb();
 private readonly ComboBox _docType=new ComboBox{IsEditable=true,FontSize=14,BorderThickness=new Thickness(0),Background=Brushes.Transparent,FontFamily=Ui.F_SANS},_country=new ComboBox{IsEditable=true,FontSize=14,BorderThickness=new Thickness(0),Background=Brushes.Transparent,FontFamily=Ui.F_SANS};
 private readonly TextBlock _info=new TextBlock{FontSize=12,Foreground=Ui.INK3,TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,0,0,12)},_msg=new TextBlock{FontSize=12.5,Margin=new Thickness(2,0,0,8),Visibility=Visibility.Collapsed,TextWrapping=TextWrapping.Wrap},_regTxt;
 /// <summary>
 /// Saved turns true only when the server answers 200 with ok set to "true", so the caller can read
 /// it after the dialog closes to see whether something was stored.
 /// </summary>
 private readonly TextBox _reply=new TextBox{FontSize=12,IsReadOnly=true,TextWrapping=TextWrapping.Wrap,Background=Ui.SURF,BorderBrush=Ui.LINE2,BorderThickness=new Thickness(1),Padding=new Thickness(8),MinHeight=54,MaxHeight=120,VerticalScrollBarVisibility=ScrollBarVisibility.Auto,Visibility=Visibility.Collapsed,Margin=new Thickness(0,0,0,10)};private readonly Border _reg;private bool _busy;public bool Saved{get;private set;}
 static TextBox Tb()=>new TextBox{FontSize=14,BorderThickness=new Thickness(0),Background=Brushes.Transparent,FontFamily=Ui.F_SANS};
 public ErxForeignPnWindow(long patientUid){
  _uid=patientUid;Title="brariNia — უცხოელი პაციენტი MoH-ში";Width=500;SizeToContent=SizeToContent.Height;MaxHeight=760;
  WindowStartupLocation=WindowStartupLocation.CenterOwner;Background=Ui.BG;FontFamily=Ui.F_SANS;
  // Both combo boxes are editable, so these entries are only suggestions and any typed text is
  // sent as is.
  foreach(var d in new[]{"პასპორტი","Passport","პირადობის მოწმობა","ID card","ბინადრობის ნებართვა","მგზავრობის დოკუმენტი"})_docType.Items.Add(d);
  foreach(var c in new[]{"აშშ","გერმანია","რუსეთი","უკრაინა","თურქეთი","აზერბაიჯანი","სომხეთი","ისრაელი","დიდი ბრიტანეთი","საფრანგეთი","იტალია"})_country.Items.Add(c);
  var sp=new StackPanel{Margin=new Thickness(22,18,22,18)};
  sp.Children.Add(new TextBlock{Text="უცხოელი პაციენტის რეგისტრაცია MoH-ში",FontFamily=Ui.F_DISP,FontSize=20,FontWeight=FontWeights.Bold,Foreground=Ui.INK,Margin=new Thickness(0,0,0,4),TextWrapping=TextWrapping.Wrap});
  sp.Children.Add(new TextBlock{Text="პაციენტს არ აქვს 11-ნიშნა ქართული პირადი ნომერი, ამიტომ e-რეცეპტისთვის ჯერ MoH-ში უნდა დარეგისტრირდეს. ეს ერთხელ კეთდება — ნომერი პაციენტზე შეინახება.",FontSize=12,Foreground=Ui.INK3,TextWrapping=TextWrapping.Wrap,Margin=new Thickness(0,0,0,10)});
  sp.Children.Add(_info);
  sp.Children.Add(Lbl("სახელი, გვარი (როგორც დოკუმენტშია)"));sp.Children.Add(Field(_name));sp.Children.Add(Gap());
  sp.Children.Add(Lbl("დოკუმენტის ტიპი"));sp.Children.Add(Field(_docType));sp.Children.Add(Gap());
  sp.Children.Add(Lbl("დოკუმენტის ნომერი (MoH იღებს მხოლოდ ციფრებს, მაქს. 9)"));sp.Children.Add(Field(_docNo));sp.Children.Add(Gap());
  sp.Children.Add(Lbl("ქვეყანა"));sp.Children.Add(Field(_country));sp.Children.Add(Gap());
  sp.Children.Add(new Border{Height=1,Background=Ui.LINE2,Margin=new Thickness(0,4,0,10)});
  sp.Children.Add(Lbl("ან: ნომერი, რომელიც MoH-ში უკვე მიიღეთ (არასავალდებულო — მხოლოდ შენახვა)"));sp.Children.Add(Field(_manual));sp.Children.Add(Gap());
  sp.Children.Add(Lbl("MoH-ის პასუხი"));sp.Children.Add(_reply);sp.Children.Add(_msg);
  var bar=new Grid();bar.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(1,GridUnitType.Star)});bar.ColumnDefinitions.Add(new ColumnDefinition{Width=new GridLength(1.6,GridUnitType.Star)});
  var cancel=new Border{CornerRadius=new CornerRadius(9),BorderThickness=new Thickness(1.4),BorderBrush=Ui.LINE2,Background=Ui.SURF,Padding=new Thickness(0,11,0,11),Margin=new Thickness(0,0,5,0),Cursor=Cursors.Hand,Child=new TextBlock{Text="დახურვა",FontSize=13,Foreground=Ui.INK2,HorizontalAlignment=HorizontalAlignment.Center}};
  cancel.MouseLeftButtonUp+=(s,e)=>Close();Grid.SetColumn(cancel,0);bar.Children.Add(cancel);
  _regTxt=new TextBlock{Text="რეგისტრაცია MoH-ში",FontSize=13,FontWeight=FontWeights.SemiBold,Foreground=Brushes.White,HorizontalAlignment=HorizontalAlignment.Center};
  _reg=new Border{CornerRadius=new CornerRadius(9),Background=Ui.ACC,Padding=new Thickness(0,11,0,11),Margin=new Thickness(5,0,0,0),Cursor=Cursors.Hand,Child=_regTxt};
  // _reg is a Border rather than a Button, so _busy in Register, not IsEnabled, is what blocks
  // repeated clicks.
  _reg.MouseLeftButtonUp+=async(s,e)=>await Register();Grid.SetColumn(_reg,1);bar.Children.Add(_reg);
  sp.Children.Add(bar);
  Content=new ScrollViewer{VerticalScrollBarVisibility=ScrollBarVisibility.Auto,Content=sp};
  // Prefilling waits for Loaded so the window is shown first and the fetch runs without blocking
  // construction.
  Loaded+=async(s,e)=>await Load();
 }
 static TextBlock Lbl(string t)=>new TextBlock{Text=t,FontSize=11.5,FontWeight=FontWeights.Medium,Foreground=Ui.INK3,Margin=new Thickness(2,0,0,5)};
 static Border Field(UIElement inner)=>new Border{Background=Ui.SURF,BorderBrush=Ui.LINE2,BorderThickness=new Thickness(1.2),CornerRadius=new CornerRadius(9),Padding=new Thickness(11,9,11,9),Child=inner};
 static TextBlock Gap()=>new TextBlock{Height=9};
 /// <summary>
 /// Reuses one message line; each call replaces the previous text and colour.
 /// </summary>
 void Say(string text,Brush color){_msg.Text=text;_msg.Foreground=color;_msg.Visibility=Visibility.Visible;}
 async System.Threading.Tasks.Task Load(){
  // On a non-200 code or a missing body the fields stay blank and only the status code is
  // reported.
  try{var (c,b)=await DocApi.MohPnGet(_uid);if(c!=200||b==null){Say("პაციენტის მონაცემები ვერ ჩაიტვირთა ("+c+").",Ui.RED);return;}
   // With no stored docId, the digits of pid are used instead, so a pid of "AB 12-345" fills the
   // number field with "12345".
   var j=b.Value;_name.Text=DocApi.JS(j,"name");var di=DocApi.JS(j,"docId");if(di=="")di=new string(DocApi.JS(j,"pid").Where(char.IsDigit).ToArray());_docNo.Text=di;
   // An empty stored document type falls back to the first entry of the type list.
   _docType.Text=DocApi.JS(j,"docType")==""?"პასპორტი":DocApi.JS(j,"docType");_country.Text=DocApi.JS(j,"country");
   // dobOk is lowercased and compared with "true", so both "true" and "True" count as filled in.
   bool dobOk=DocApi.JS(j,"dobOk").ToLowerInvariant()=="true";string pn=DocApi.JS(j,"pn");
   // The info line shows the birth date or a prompt to fill it in. When a MoH number is already
   // stored, it adds that number and a note that a new registration replaces it.
   _info.Text="დაბადების თარიღი: "+(dobOk?DocApi.JS(j,"dob"):"არ არის შევსებული — ჯერ ბარათში შეასწორეთ")+(pn!=""?"\nუკვე შენახული MoH ნომერი: "+pn+" (ახალი რეგისტრაცია ჩაანაცვლებს)":"");
  }catch{}
 }
 async System.Threading.Tasks.Task Register(){
  // Leading and trailing spaces are trimmed, so a field holding only spaces counts as empty and
  // leads to a full registration.
  if(_busy)return;string manual=(_manual.Text??"").Trim();
  if(manual==""){
   if((_docType.Text??"").Trim()==""||(_country.Text??"").Trim()==""){Say("მიუთითეთ დოკუმენტის ტიპი და ქვეყანა.",Ui.RED);return;}
   // Only OK continues; closing the box or choosing Cancel returns before anything is sent.
   if(MessageBox.Show("ეს ᲠᲔᲐᲚᲣᲠ ჩანაწერს შექმნის MoH-ის სისტემაში:\n\n"+(_name.Text??"").Trim()+"\n"+(_docType.Text??"").Trim()+" № "+(_docNo.Text??"").Trim()+"  ·  "+(_country.Text??"").Trim()+"\n\nგავაგრძელო?","რეგისტრაცია MoH-ში",MessageBoxButton.OKCancel,MessageBoxImage.Warning)!=MessageBoxResult.OK)return;
  }
  // The button is dimmed and relabelled, and the previous reply and message are hidden, so stale
  // results cannot be mistaken for this request's.
  _busy=true;_reg.Opacity=0.55;_regTxt.Text=manual==""?"იგზავნება MoH-ში…":"ინახება…";_reply.Visibility=Visibility.Collapsed;_msg.Visibility=Visibility.Collapsed;
  // The trimmed form values are always sent with pn set to the manual number. An empty pn asks for
  // a real registration, and a filled one asks only for a save.
  var (c,b)=await DocApi.MohPnSave(_uid,new{docType=(_docType.Text??"").Trim(),docId=(_docNo.Text??"").Trim(),country=(_country.Text??"").Trim(),name=(_name.Text??"").Trim(),pn=manual});
  // The button state is restored before the result is examined, so every branch below leaves it
  // usable.
  _busy=false;_reg.Opacity=1;_regTxt.Text="რეგისტრაცია MoH-ში";
  // A code of 0 is treated as no connection, and the message says nothing was created.
  if(c==0){Say("MoH-ს ვერ დაუკავშირდა — არაფერი შეიქმნა.",Ui.RED);return;}
  // The server's raw reply, when present, is shown verbatim whatever the outcome.
  string raw=b!=null?DocApi.JS(b.Value,"raw"):"";if(raw!=""){_reply.Text=raw;_reply.Visibility=Visibility.Visible;}
  // An ok reply with an empty body still sets Saved, even though no number came back.
  if(b!=null&&c==200&&DocApi.JS(b.Value,"ok").ToLowerInvariant()=="true"&&DocApi.JS(b.Value,"empty").ToLowerInvariant()=="true"){
   Saved=true;Say("MoH-მა პასუხში არაფერი დააბრუნა (ეს მეთოდი მონაცემს არ აბრუნებს). დახურეთ ფანჯარა და დააჭირეთ „e-რეცეპტში გაგზავნას“ — აპი ავტომატურად სცდის დოკუმენტის ნომრით და აჩვენებს MoH-ის პასუხებს.",Ui.INK2);return;}
  if(b!=null&&c==200&&DocApi.JS(b.Value,"ok").ToLowerInvariant()=="true"){Saved=true;Say("✓ MoH ნომერი შენახულია: "+DocApi.JS(b.Value,"pn")+". შეგიძლიათ დახუროთ და e-რეცეპტი გააგზავნოთ.",Ui.OK);return;}
  // Any other case shows the server's error text, or the status code when there is none. For
  // example, a 500 reply without an error field shows "შეცდომა 500".
  string er=b!=null?DocApi.JS(b.Value,"error"):"";Say("✗ "+(er==""?"შეცდომა "+c:er)+"  — შეასწორეთ და სცადეთ ხელახლა.",Ui.RED);
 }
}
