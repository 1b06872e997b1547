/*
 * Two plain data classes that hold only string properties with public getters and setters. Neither
 * has logic, defaults or checks, so every value is text that reads as null until a caller sets it.
 */
namespace ALDANIX.CoreExtensions.ZALRIRIX
{
       /// <summary>
       /// Every property here is free text, so any parsing or format checking is left to the code
       /// that fills or reads it.
       /// </summary>
       public class Attributes
       {

              public string samlassertionsignature { get; set; }
              public string samlforcepostbinding { get; set; }
              public string samlmultivaluedroles { get; set; }
              public string samlencrypt { get; set; }
              public string saml_force_name_id_format { get; set; }
              public string samlclientsignature { get; set; }
              public string samlauthnstatement { get; set; }
              public string samlserversignature { get; set; }
       }
       /// <summary>
       /// This class has the same string-only shape as Attributes, so a value that was never set
       /// reads as null rather than empty.
       /// </summary>
       public class Config
       {
              public string userattribute { get; set; }
              public string idtokenclaim { get; set; }
              public string accesstokenclaim { get; set; }
              public string claimname { get; set; }
              public string jsonTypelabel { get; set; }
              public string single { get; set; }
              public string attributenameformat { get; set; }
              public string attributename { get; set; }
       }
}
