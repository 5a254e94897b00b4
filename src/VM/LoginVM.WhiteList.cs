/*
 * Keeps a cached list of allowed URLs that is shared through CommonUtil.WhiteListURLVO and stored
 * on disk as JSON at Config.WhiteListPath. The no-argument GetWhiteListURL loads that file through
 * the path overload, publishes the result to the shared property and, when something loaded,
 * passes the token and both version strings to the service manager. SetToDefaultWhiteListURL
 * builds a built-in list and writes it, and OnWhiteListURLsFetched writes whatever the shared
 * property holds when it runs. CreateUpdatedWhiteListURLFile is the only writer, and the path
 * overload is the only reader, so the two must agree on the JSON shape of WhiteListURLVO.
 */
using System;
using System.Windows;
using System.Security;

using evranex.com.magic.vo;
using evranex.com.utils;
using evranex.com.magic.model;
using evranex.com.magic.config;
using System.IO;
using System.Windows.Resources;
using System.Diagnostics;
using HtmlAgilityPack;

using MvvmFoundation.Wpf;
using FocusVMLib;
using System.Net.Sockets;
using Newtonsoft.Json;

namespace evranex.com.magic.vm
{
    public partial class LoginVM : ObservableObject, IFocusMover
    {
        /// <summary>
        /// Reads the JSON file at the given path and turns it into a WhiteListURLVO. It returns
        /// null when the file is missing or empty, or when reading or parsing fails. Failures are
        /// logged and never rethrown.
        /// </summary>
        public WhiteListURLVO GetWhiteListURL(string whiteListFilePath)
        {
            WhiteListURLVO _objWhiteListURLVO = null;
            // Declared outside the try so the catch block can add the raw file text to the log
            // entry.
            string strWhiteListPathJSON = string.Empty;

            try
            {
                // A missing file is not an error here. The method just returns null, and the
                // caller treats that as "no cached list".
                if (File.Exists(whiteListFilePath))
                {
                    strWhiteListPathJSON = File.ReadAllText(whiteListFilePath);

                    if (!string.IsNullOrEmpty(strWhiteListPathJSON))
                    {
                        // JObject.Parse throws when the text is not a JSON object (for example a
                        // bare array or a malformed document). The catch below then logs it and
                        // null is returned.
                        dynamic jsonObject = Newtonsoft.Json.Linq.JObject.Parse(strWhiteListPathJSON);

                        // Convert.ToString on the parsed object gives its JSON text again. It is
                        // this re-serialized text, not the raw file content, that is deserialized.
                        if ((jsonObject != null) &&
                                                    (!string.IsNullOrEmpty(Convert.ToString(jsonObject)))
                                                )
                        {
                            // Properties that are absent from the JSON keep their default values
                            // in the resulting object. Callers that need the version strings have
                            // to check them for themselves.
                            _objWhiteListURLVO = JsonConvert.DeserializeObject<WhiteListURLVO>(Convert.ToString(jsonObject));
                        }
                    }
                }
            }
            catch (Exception exp)
            {
                // The message carries the file content ("-Data:") so a corrupt cache file can be
                // inspected from the log.
                HandleException.ExceptionLogging(Config.LogFile, "LoginVM :: GetWhiteListURL(whiteListFilePath) " + exp.Message + " -Data: " + strWhiteListPathJSON, exp.StackTrace, Config.WriteLog);
            }

            // The result is null on any failure path and holds the deserialized object only when
            // every step succeeded.
            return _objWhiteListURLVO;
        }

        /// <summary>
        /// Loads the on-disk list into the shared CommonUtil.WhiteListURLVO and, when a list
        /// exists, asks the service manager for a newer one by sending the stored tenant and school
        /// versions. It returns the list as loaded from disk, not anything the service may later
        /// supply.
        /// </summary>
        public WhiteListURLVO GetWhiteListURL()
        {
            WhiteListURLVO _objWhiteListURLVO = null;

            try
            {
                // The shared property is assigned even when the load returns null. A missing or
                // unreadable file therefore clears any list held earlier.
                CommonUtil.WhiteListURLVO = Instance.GetWhiteListURL(Config.WhiteListPath);

                // With no cached file there are no version numbers to send, so the service call is
                // skipped entirely. The method then returns null.
                if (CommonUtil.WhiteListURLVO != null)
                {
                    _objWhiteListURLVO = CommonUtil.WhiteListURLVO;

                    // Call webservice to fetch the latest version of the white list urls
                    _objServiceManager.GetWhiteListURL(
                                                        _objInstance.Token,
                                                        _objWhiteListURLVO.tenantVersion,
                                                        _objWhiteListURLVO.schoolVersion
                                                    );
                }
            }
            catch (Exception exp)
            {
                HandleException.ExceptionLogging(Config.LogFile, "LoginVM :: GetWhiteListURL() " + exp.Message, exp.StackTrace, Config.WriteLog);
            }

            // The result is null when the file was absent or unreadable, or when an exception was
            // caught before the assignment above.
            return _objWhiteListURLVO;
        }

        /// <summary>
        /// Replaces the shared list with a built-in one and writes it to disk. Unlike
        /// GetWhiteListURL, this makes no service request.
        /// </summary>
        public void SetToDefaultWhiteListURL()
        {
            WhiteListURLVO objWhiteListURLVO = new WhiteListURLVO();

            // Both versions must be non-empty, or CreateUpdatedWhiteListURLFile skips the write.
            // With "1" and "1" the default list is always eligible to be saved.
            objWhiteListURLVO.tenantVersion = "1";
            objWhiteListURLVO.schoolVersion = "1";
            // The whole list is one string literal that this method neither splits nor validates.
            // It is written to the file exactly as typed, including the leading and trailing
            // spaces.
            objWhiteListURLVO.urls = " ccloud curriki.org^confluence curriki.org^public.etextproject.com^public.etextproject.com^try.internetofschool.com^try.internetofschool.com^mdso.ibl.syr.edu^www.col.org^ourshakespeare.net^www.clipart.com^education.jlab.org^ssl.obtainequipment.com^www.obtainequipment.com^www.doctorsgraffixdb.com^www.algebra-online.com^ucbcms.unl.edu^math.coe.uga.edu^plus.qa.yorku.ca^opus.usf.edu^www.myhappyteacher.com^benjadp.tripod.com^funwhileilearn.com^techsavage5.free.fr^library.thinkquest.org^www.shodor.org^interactivestoryworlds.com^www.rc.ibl.syr.edu^www.antimath.blogspot.com^www.calculus-help.com^www.mathnasium.com^www.gylsymeats.com^www.phattchefyummies.com^www.candyblockbuster.com^www.mycafeaid.com^www.newburyparkautoupholstery.com^www.roselandclosetcentral.com^www.healthmarketamerica.com^www.medisynth.com^www.elitedentalking.com^www.renigreens.com^www.smilesofchildrenslc.com^www.healthagegroup.com^www.ahworldwideconsulting.com^www.coloradorazorbackfanclub.com^www.frontburgolodge.com^www.progressivesolutions.ring.com^www.aicrofts.com^www.toysdream.com^www.allrealmods.net^www.theyrobtek.bfns.synergy.net.au^www.mattinicsports.synergy.net.au^www.oeteachers.com^www.centre-documentation.com^www.profapezagnadetabac.naturabio.net^www.alger2comcy.synergy.net.au^www.creativezone.com.my^www.qualityservice.infissidiprecisioneefficienza.bg.it^www.dianoo.com^www.merrychristmashappynewyear.com^www.willow.satunnainen.com^www.readyluckystore.com^www.cibergrupobelo.com^www.jardindelrosario.com^www.changparavichitr.com^www.katimavik.org^www.electric-smoke-shop.staples.com^www.heca.synergy.net.au^www.sbmedicalmalendaan.com^www.livenorth.ca^www.hijodelcarpintero.blogspot.com.u^www.railalltours.com^www.sparklebrightly.com^www.staging.studentpublishing.org^www.5couleurswellness.com^www.wencohome.com^www.wartburgkasselmann.com^www.virioso.beaktivierung.blocked-site.com^www.virioso.beaktivierung.blocked-site.de^www.mylittlepennystreasure.com^www.bkworlds.wikispaces.com^www.screentouch.ca^www.vvf.com.tw^www.androidonsale.com^www.airconidinjb.com^www.xn--o38b19jp4lgcwfy9ah26byzatt3c.net^www.pinoyhipon.ph^www.gap.org.ph^www.baytribune.com^www.asuanghotdeals.simplersite.com^www.mrsblazko.blogspot.com^www.minnesotanurseauthor.blogspot.co.uk^www.neworleanspublicinfo.blogspot.com^www.biographicus.blogspot.com+.pk^www.biographicus.blogspot.in+._pl^www.baseballspark.net^www.bapnet.net.bd^www.ttpsc.gov.tt+.com^www.yourblogreview.com^www.mydiplomacs.blogspot.com.tr^www.mdgnek.dz^www.era-gjirokaster.com^sso.agc.com^www.pbs.muw.edu^www.readinghorizons.com+.br^www.jugoslavija_nezavisna.blog.hr^www.dieheu-edf.blogspot.ca^www.taniiasocsportpransevilla.es^www.internetblic.brnonet.cz^www.abursamoweb.blogspot.com^www.restaurantecientoveintiuno.com^www.pawnstarsepisodes.com^www.sintoni_a.vargmeteorit.com^www.seeberger-zepernick.de^www.ecuritynewswork.com^www.chinesedia.com^www.meta-koch.blogspot.com^www.ghsoccer.net^www.balotelliargento.com^www.bmwsofanchome.com^www.worldnews247.com^www.ondalejaimeperez.com^www.pertecepratica.com^www.tweet_me.in^www.icad.ankara.edu.tr^www.fitk.tu-kosice.sk.hr^www.dotasan_anmis_pro_mamani.blogspot.cz^www.costaprestige.com^www.diciotto_priprile_abire_hancubiha.blogspot.com^www.online_genealogy.com^www.icrocs.org^www.epidermalysis.org.tw^www.genimmun.de^www.amukosmetik.de^www.settemilahere.org^www.doneralain.com^www.taxconsultancy.com^www.pffworld.com^www.youranonymous.be.gg+.org^www.ocaresult.com^www.ggbin.ro^www.hki-schools.edu.hk^www.i_mages.corporatevikings.se^www.worldwildlife.or._es^www.enthusiasmarketing.com^www.emate-ghana.com^www.letgojewelryandbody.com^www.koechlin.com^www.exlibrisclub.com^www.powerjumpers.se^www.avtosaldo.ru^www.hankediaz.com^www.hindupluraltranslate.in^www.mumbaidanceacademy.com^www.mattyschmidl.com.au^www.lightningpainter.co.nr^www.surf_ng4u.com^www.ai.muc.ed.jp^www.paradismall.com^www.freshleaf.ph^www.gadgetsworldweb.com^www.studenti.unimi.it^www.bridletrailsnewbury.org^www.grade9cataloguetechnology.blogspot.com^www.ywebus310.webuzo.com^www.dukaertyjea.blogspot.com^www.onlinesigongskhac.mobi^www.keralastart.up.org^www.avl_ecommerce.com^www.backlinks8.com^www.ubuntero2007.blogspot.com^www.lichkhuyenmai.com.vn^www.nghip_thi.com.vn^www.espacipro.com.br^www.nikeeu.es^www.scrt_unij.org^www.yahooh2download.com^www.ocaresult.com^www.therealrdr.com^www.greenwaywater.com^www.xn--iletiim_adresleri.net^www.egypt5w.com^www.domainsm.com^www.nora-igodd_lsaac.tk^www.nora-infinitychalice.tk+.com^www.nora-divinechalices.tk^www.reneuziekewaard.onlinecollection.nl^www.signets_armoiries_intaille_ref.conte-web.fr^www.mapsng.com^www.rozionline.cn^www.tn.zonaprop.com.ar^www.danissfoogleapiis.com^www.db-group_shin-ei.com.my^www.theswimwell.com^www.svartalfheims.land+.com^www.azinsurancedefense.com^www.cotbeda.es+.mx^www.vialanguages.nus.edu.sg^www.hortadominicanacna.org.pa^www.questagame.net^www.schluroebi.es^www.supersonia_baby.cz^www.fairtravelfoundation.hk^www.kinhdoanh._moet._online.vn^www.dental_preventivo.com^www.bilmeravm.com^www.alkimiaceramiche.it^www.cagicoffee.com^www.includiendodiferentes.blogspot.com^www.interwebsviral.com.au^www.itscoaching.asia^www.plusonepublishers.com^www.stardestsnews.com^www.international_coaches.com^www.7tsezcbxpmzoittzkd7485rxgj.live-website.com^www.freenewsmangazin.com.az^www.moonstonewheel.com^www.yameed.org^www.kniga-igrushka.ru^www.shopenglishworld.com^www.cibernetika.lv^www.navigliture.it^www.activariz.com^www.ngowebpress.com^www.dp99.ru.cn^www.ullareport.ru^www.knmu.kharkov.ua^www.oldnewspapperarchives.blogspot.hk^www.wavy.solu_sia.de^www.xrg_jsy.cn^www.web_trafficgenerator.com^www.bantusys.com^www.pertantiwiguna.com^www.cofesr.edu.pe^www.benisad.eu^www.euskosnet.net.au^www.carlatarnoczi.blog.hu^www.cloudflare.com^hdcook.com^www.leadvision.org^www.bookstore.richmond.edu^www.technewscentral.org^www.devsites.com^www.blaggingthebox.com^www.segelfly._ngo.at^www.solo-franterguides.com^www.unadecional.com^www.hopcounter.com^www.unwired.co.id^www.nieznane_strony.pl^www.sa.ca.us^www.uniface.cmu.edu.pky^www.kneitpbshub.edu.my^www.zeitgeisticonz.com^www.7-form.net^www.hmrn.org^www.pondokcell.com^www.ilimuinformatika.com^www.staready.com^www.reentryconnection.com^www.wcit.edu^www.nonechannel.cn^www.jdktcollegeofcomp._edu.bt^www.google.cadex.ch^www.gmdcongarcike.boom._online^www.study_overseasnews.flowershop.com+.hk^www.sofitel_wuhan.com^www.sztc.edu.cn^www.gybl.org.cn.2467bad1.top.tp.cht.39j7s36qp.cn^www.queenstownlakestakeho.onlinecollection.nz^www.cinco_mundos._portuguese._school.sg^www.instant_ghana.com^www.beerbacksunsaver.com^www.volvo_e.racing.com^www.ibmbulut.com^www.philosofine.org^www.comicraredelights.com+.pk^www.homesweetmolly.com^www.healtheducation.n2.nabble.jp^www.youtubalove.nabucodonozorciudad.com^www.nochildleftbehind.com^www.university.globalethic.city^www.chi.com.my^www.4_samurai.net^www.indian_english.webdunia.com^www.oddo_institute.art.blog^www.akii.org^www.virtual_sho.com^www.ok_y.in^www.spectatorsport.blogspot.com^www.digitalraster1.de^www.zcloudsho.com^www.viceroypearl.comz^www.dev.kfjelldal.com^www.cdctour.com^www.antarcticaonline.gr^www.mcclendonresearch.com^www.cushingarea.chamberofcommerce.com^www.tiptopmarket.net^www.sidneyhomestead.com.atz^www.glm14775.glma.org._pl^www.ysngravity.com^www.pugselor.ps14.web.xdomain.jp^www.infasurov.ru^www.ulsam.ru^www.amtam.ru^www.rsba.ru^www.amna.ru^www.dmitry-didenko.ru^www.isabella_koval.jimdo.com^www.confrerieoccitanecannes.free.fr^www.kawadogu-sports.jimdo.com^www.soe.on.iw^www.bpm.19216801.org^www.bill-tanaka.com^www.2009katarina.jimdo.com^www.alpha_molding.com^www.trading_organizations.g1g1.com^www.assurancecreditelassurancevieh.fr^www.keramikadp.blog.pl^www.alchenart.com^www.casasparalasequia.com^www.hellname.com^www.sapovnik.com^www.seam2013.ge^www.dovlatova-daria.ru^www.germanos.ge^www.archive.stopgeorgia.ge^www.elibrary.gov.ge^www.voicemate.ge^www.w_ww.unigum.ge^www.vaimee.ge^www.ngo.actionevo.org^www.encyclopedia.gov.ge^www.reenact_ment_a.zatkafects.ge^www.ppga_online.jimdo.com^www.familie-grubner.jimdo.com^www.digitalcrowd.com^www.bookavaryseventpromotion.nita.co.za^www.internetovescasopisy.jenkovcovi.com^www.dom-gk-otyn.pl.tholenske.pl^www.medcenter-conti.de^www.f-werkschule-nettersheim.de^www.my-town.mobi^www.klimatechnik-becker.de^www.regioholding.jimdo.com^www.psychische-krankheiten.d8j2p33z.params_domain.com^www.jochenguenzel.favoritedomaindns.com^www.jens-ritter.com^www.b-controls.jimdo.com^www.autamat-ober-bieber.mydll.com^www.omscookies.name^www.swoyer-elektrotechnik.bafefw5w4d.params_domain.com^www.gfotografie.jimdo.com^www.optikerkohlhaas.de ";

            // The shared property is set before the write, so the in-memory list is in place even
            // if writing the file fails.
            CommonUtil.WhiteListURLVO = objWhiteListURLVO;

            // Create/update white list urls file locally
            CreateUpdatedWhiteListURLFile(objWhiteListURLVO);
        }

        /// <summary>
        /// Serializes the given list to JSON and replaces the file at Config.WhiteListPath. It does
        /// nothing when the object is null or either version string is null or empty. Errors are
        /// logged with no stack trace and are never rethrown.
        /// </summary>
        public void CreateUpdatedWhiteListURLFile(WhiteListURLVO whiteListURLVO)
        {
            try
            {
                // This guard means a list that lacks version information is never stored. A later
                // GetWhiteListURL() therefore always finds both versions in any file this method
                // wrote.
                if (whiteListURLVO != null &&
                            !string.IsNullOrEmpty(whiteListURLVO.tenantVersion) &&
                            !string.IsNullOrEmpty(whiteListURLVO.schoolVersion))
                {
                    // Config.UserResourcePath is created when it does not yet exist, before the
                    // file is written.
                    if (!Directory.Exists(Config.UserResourcePath))
                    {
                        Directory.CreateDirectory(Config.UserResourcePath);
                    }

                    // This JSON shape is the one the path overload of GetWhiteListURL later
                    // deserializes, so the two stay in step through WhiteListURLVO.
                    string strWhiteListJSON = JsonConvert.SerializeObject(whiteListURLVO);

                    if (!string.IsNullOrEmpty(strWhiteListJSON))
                    {
                        // The existing file is removed first, so the new content fully replaces it
                        // rather than merging with it.
                        if (File.Exists(Config.WhiteListPath))
                        {
                            File.Delete(Config.WhiteListPath);
                        }

                        File.WriteAllText(Config.WhiteListPath, strWhiteListJSON);
                    }
                }
            }
            catch (Exception exp)
            {
                // An empty string is passed in place of the stack trace, so only the message
                // reaches the log.
                HandleException.ExceptionLogging(Config.LogFile, "LoginVM ==> CreateUpdatedWhiteListURLFile() ::: " + exp.Message, string.Empty, Config.WriteLog);
            }
        }

        /// <summary>
        /// This is an event handler with the (object, EventArgs) signature. Sender and arguments
        /// are ignored, and the handler persists the current value of CommonUtil.WhiteListURLVO.
        /// </summary>
        private void OnWhiteListURLsFetched(object sender, EventArgs e)
        {
            try
            {
                // When the shared property is null or has an empty version,
                // CreateUpdatedWhiteListURLFile writes nothing, so the previous file on disk stays
                // as it is.
                CreateUpdatedWhiteListURLFile(CommonUtil.WhiteListURLVO);
            }
            catch (Exception exp)
            {
                HandleException.ExceptionLogging(Config.LogFile, "LoginVM ==> OnWhiteListURLsFetched() ::: " + exp.Message, string.Empty, Config.WriteLog);
            }
        }
    }
}
