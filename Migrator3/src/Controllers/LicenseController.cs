/*
 * Drives the license activation pages. Each action builds a Licensing object, checks or changes
 * the key tied to the server GUID from the license business layer, and then shows a view or
 * redirects. The GET Activation action is the hub: it reads the current key state and chooses
 * between the activation form and LicenseDetails. DeActivatedLicense, UpgradeLicense and
 * ActivatedLicense only change the key, then send the user back through it. The
 * ValidatePermissions attribute on the class applies to every action here.
 */
using System;
using System.Web;
using System.Web.Mvc;
using Microsoft.Win32;
using Migrator3.Common;
using Migrator3.Models;

namespace Migrator3.Controllers
{
    [ValidatePermissions]
    public class LicenseController : ControllerBase
    {
        // GET: License
        public ActionResult Details()
        {
            return View();
        }

        [HttpGet]
        public ActionResult Activation(bool UpdateLicenseSuccess = false)
        {
            try
            {
               
                HCAdminLib.Licensing licensing = new HCAdminLib.Licensing();
                licensing.CheckLicenseKey(_licenseBusinessLayer.Value.GetServerGuid());
                string licensekey = licensing.GetLicenseKey(_licenseBusinessLayer.Value.GetServerGuid());


                // A real key that is not locally activated yet gets the form with the activate
                // button enabled and demo details filled in. ToUpper makes the demo test
                // case-insensitive, so "demo" counts too.
                if (licensekey.ToUpper() != "DEMO" && licensing.IsLocallyActivated == 0 && licensekey != "")
                {
                    ViewBag.error = null;
                    ViewBag.ActiveBtn = true;
                    LicenseActivationModel model = _licenseBusinessLayer.Value.GetLicensingDemoDetails();
                    return View(model);
                }

                // Reached only for a non-demo, non-empty key with IsLocallyActivated not 0, so the
                // license details are shown instead. TempData keeps the flag across this redirect
                // for the next request.
                if (licensekey.ToUpper() != "DEMO" && !string.IsNullOrEmpty(licensekey))
                {
                    if (UpdateLicenseSuccess)
                    {
                        TempData["UpdateLicenseSuccess"] = true;
                        return RedirectToAction("LicenseDetails", "License");
                    }
                    return RedirectToAction("LicenseDetails", "License");
                }

                // With no key at all, the view gets an empty model and the button is disabled.
                if (string.IsNullOrEmpty(licensekey))
                {
                    ViewBag.error = null;
                    ViewBag.ActiveBtn = false;
                    return View(new LicenseActivationModel());
                }
                // What remains is a demo key in any casing, shown with demo details and the button
                // disabled.
                ViewBag.error = null;
                ViewBag.ActiveBtn = false;
                LicenseActivationModel model1 = _licenseBusinessLayer.Value.GetLicensingDemoDetails();
                return View(model1);
            }
            catch (Exception)
            {
                // Any failure above, including a null key whose ToUpper throws, is rethrown as a
                // 404 HttpException, and the original exception is dropped.
                throw new HttpException(404, "Licensing is not registered on your machine. Please contact support team of Mail Data Migrator.");
            }


        }

        [HttpPost]

      
        public ActionResult Activation(LicenseActivationModel licensingDetails)
        {
            StatusModel status = _licenseBusinessLayer.Value.ActivateLicence(licensingDetails);
            // An empty ErrorReason means activation succeeded.
            if (string.IsNullOrEmpty(status.ErrorReason))
            {
                return RedirectToAction("LicenseDetails", "License");
               
            }
            else
            {
                // On failure the key is checked again and the form is shown once more with the
                // error and the activate button enabled, so the user can retry.
                HCAdminLib.Licensing licensing = new HCAdminLib.Licensing();
                licensing.CheckLicenseKey(_licenseBusinessLayer.Value.GetServerGuid());
                ViewBag.error = status.ErrorReason;
                ViewBag.ActiveBtn = true;
                LicenseActivationModel model1 = _licenseBusinessLayer.Value.GetLicensingDemoDetails();
                return View(model1);
            }
        }


        // GET: License Details
        public ActionResult LicenseDetails()
        {
            HCAdminLib.Licensing licensing = new HCAdminLib.Licensing();
            licensing.CheckLicenseKey(_licenseBusinessLayer.Value.GetServerGuid());
            string licensekey = licensing.GetLicenseKey(_licenseBusinessLayer.Value.GetServerGuid());


            // Only a demo key is sent back to Activation, so an empty key also reaches
            // GetLicenseDetails. There is no try/catch here, so exceptions are not turned into a
            // 404.
            if (licensekey.ToUpper() != "DEMO")
            {
                LicenseDetails model = _licenseBusinessLayer.Value.GetLicenseDetails();
                return View(model);
            }
            else
            {
                return RedirectToAction("Activation");
            }

           
        }

        public ActionResult DeActivatedLicense()
        {
            HCAdminLib.Licensing licensing = new HCAdminLib.Licensing
            {
               
            };
            // After deactivation, Activation re-reads the key state and picks the matching form.
            licensing.DeactivateLicenseKey(_licenseBusinessLayer.Value.GetServerGuid());
            return RedirectToAction("Activation", "License");
        }

        public ActionResult UpgradeLicense()
        {
            HCAdminLib.Licensing licensing = new HCAdminLib.Licensing
            {
                
            };
            licensing.RefreshLicenseKey(_licenseBusinessLayer.Value.GetServerGuid());

            // The flag makes Activation set TempData only if the refreshed key is non-demo,
            // non-empty and locally activated. In every other case it is ignored.
            return RedirectToAction("Activation", "License", new { UpdateLicenseSuccess = true });
        }


        public ActionResult ActivatedLicense()
        {
            HCAdminLib.Licensing licensing = new HCAdminLib.Licensing
            {
                
            };
            // Activates the key for the server GUID with the fixed arguments shown; Activation
            // then reads the resulting state and decides what to display.
            short keyResponseCode = licensing.ActivateLicenseKey(_licenseBusinessLayer.Value.GetServerGuid(), "", "Telnovel");
            return RedirectToAction("Activation", "License");
        }


    }
}
