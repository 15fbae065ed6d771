/*
 * Runs every operation of a case through a fixed cascade of category tests and writes the chosen
 * category code into the operation's ItemMain. Some steps also set IsHlm, ItemSecond, ItemThird or
 * ItemFourth. OpClassifier.Classify creates one Classifier, passes it each operation in turn, and
 * afterwards keeps only operations whose ItemMain is not "999". Inside Classifier,
 * ClassifyOperation keeps the current operation in _op and calls the SetOpItemTo helpers in a set
 * order, stopping at the first that leaves ItemMain non-empty, so earlier helpers win when several
 * code sets match. The helpers share _op and _isMinimalInvasive and decide mainly from IsHerz code
 * checks, Age, Emah and IsHlm.
 */
using System;
using System.Globalization;
using System.Linq;

namespace Calrirel.Domain;

/// <summary>
/// Holds no fields; each Classify call builds its own Classifier, so the only state kept between
/// operations lives inside that instance and goes away when the call returns.
/// </summary>
public static class OpClassifier
{
    /// <summary>
    /// Changes the case in place: the cascade writes ItemMain and sometimes IsHlm, ItemSecond,
    /// ItemThird or ItemFourth on each operation, and Operations is then replaced. Operations must
    /// not be null, and each operation's ItemMain must be a non-null string, since the helpers read
    /// its length and the filter compares it.
    /// </summary>
    public static void Classify(Case @case, IDiagnosticLog log)
    {
        var c = new Classifier();

        // Operations are handled one at a time and independently; list order does not change any
        // result, because ClassifyOperation overwrites _op and resets the only other field before
        // each operation.
        foreach (var op in @case.Operations)
        {
            // Writes its results into op; nothing comes back, and the cascade's success flag stays
            // inside the call.
            c.ClassifyOperation(op);
        }

        // Has to follow the loop, because ItemMain "999" is only written by SetOpItemTo999 during
        // classification. The collection expression materializes the filtered operations into a
        // new collection before assigning it, so the Where is evaluated over the old Operations.
        // An operation carrying code 999 is removed only when no earlier step of the cascade gave
        // it another item.
        @case.Operations = [.. @case.Operations.Where(op => op.ItemMain != "999")];
    }

    /// <summary>
    /// Encapsulates the per-operation mutable state shared across all
    /// classification helpers. Created once per Classify() call; reset
    /// at the start of each ClassifyOperation().
    /// </summary>
    private sealed class Classifier
    {
        /// <summary>
        /// Operation currently being classified; every SetOpItemTo helper reads and writes it
        /// instead of taking a parameter. The null-forgiving initializer only quiets nullability
        /// analysis, so no helper may run before ClassifyOperation assigns it.
        /// </summary>
        private Operation _op = null!;
        /// <summary>
        /// True when code 105 is present; the valve and aortic steps read it to choose a .2 item
        /// instead of the .1 item.
        /// </summary>
        private bool _isMinimalInvasive;

        /// <summary>
        /// Tries the steps as a first-match cascade: each runs only while isItem is false, and each
        /// returns true when ItemMain is non-empty afterwards. ItemMain is not cleared here, so it
        /// must arrive empty; a value already present would make the transplantation step return
        /// true and end the cascade with that value. IsHlm is not cleared either, so a flag already
        /// true on entry counts like one set from code 103.1. Moving a step changes which category
        /// wins for an operation that carries codes of several categories.
        /// </summary>
        public void ClassifyOperation(Operation op)
        {
            _op = op;
            bool isItem = false;
            // Set for each operation from code 105, so the aortic step, which runs before the valve
            // step sets it again, sees it too and no value is left from the previous operation.
            _isMinimalInvasive = _op.IsHerz("105");

            // Done before any step because many steps branch on IsHlm instead of testing code
            // 103.1. Example: an adult with Emah empty, code 57.1 and code 103.1 becomes 57.1 in
            // the assist device step; with 57.1 but without 103.1 (and IsHlm false on entry) it
            // becomes 57.2.
            if (_op.IsHerz("103.1"))
            {
                _op.IsHlm = true;
            }

            // isItem starts false, so the transplantation step runs for every operation.
            if (!isItem)
            {
                isItem = SetOpItemToTransplantation();
            }

            if (!isItem)
            {
                // Any operation that reaches this step with 57.1, 56.1 or 55.1 is settled here
                // whatever its age or Emah, because the non-adult branch maps all three to 98cb.1.
                isItem = SetOpItemToEigentlicheAssistDevice();
            }

            if (!isItem)
            {
                // Runs ahead of the aortic and coronary steps and may call
                // SetOpItemToKoronarchirurgie itself, so a valve item can be replaced by a
                // combined bypass item from inside this step.
                isItem = SetOpItemToKlappenchirurgieKathetergestuetzt();
            }

            if (!isItem)
            {
                // Code 53aa.1 is caught here, before the aortic, coronary and valve steps and
                // before SetOpItemToSonstigeOp, which handles the other sternotomy codes.
                isItem = SetOpItemToOpsSonstigeFirst();
            }

            if (!isItem)
            {
                // No age test guards the aortic item choice itself; children and Emah "J" patients
                // are remapped inside the step, so any aortic code found ends the cascade here for
                // every patient.
                isItem = SetOpItemToAortenchirurgie();
            }

            if (!isItem)
            {
                // Reached only when no earlier step produced an item. Besides the bypass items,
                // this step returns true for any operation with code 53.13, because its closing
                // rule sets 53.13 or 53.23 without checking age, Emah or bypass count.
                isItem = SetOpItemToKoronarchirurgie();
            }

            if (!isItem)
            {
                _isMinimalInvasive = false;

                // Code 105 switches the valve step to its .2 items; for example 3.1 together with
                // 105 gives 3.2 instead of 3.1.
                if (_op.IsHerz("105"))
                {
                    _isMinimalInvasive = true;
                }

                isItem = SetOpItemToKlappenchirurgie();
            }

            if (!isItem)
            {
                // For patients with Age below 18 or Emah "J" this step sets an item in every case,
                // so the steps below are reached only by other patients.
                isItem = SetOpItemToKongenital();
            }

            if (!isItem)
            {
                // This and most following steps share one admission test on Age and Emah,
                // described at SetOpItemToArrhythmiechirurgie.
                isItem = SetOpItemToArrhythmiechirurgie();
            }

            if (!isItem)
            {
                isItem = SetOpItemToSonstigeOp();
            }

            if (!isItem)
            {
                isItem = SetOpItemToTmr();
            }

            if (!isItem)
            {
                isItem = SetOpItemToEAthoracica();
            }

            if (!isItem)
            {
                isItem = SetOpItemToEAabdominalis();
            }

            if (!isItem)
            {
                isItem = SetOpItemToEta();
            }

            if (!isItem)
            {
                // Device and pacemaker steps come after the arrhythmia and ETA steps, so an adult
                // with Emah empty carrying both 200.1 and 60.1 ends up with the ETA item 200.1 or
                // 200.2.
                isItem = SetOpItemToAssistDevice();
            }

            if (!isItem)
            {
                isItem = SetOpItemToSchrittmacherDefi();
            }

            if (!isItem)
            {
                // Organ harvest codes have no age or Emah test here, but child and Emah "J"
                // patients never get this far because SetOpItemToKongenital has already given them
                // an item.
                isItem = SetOpItemToOrganentnahme();
            }

            if (!isItem)
            {
                // Closure, rethoracotomy and tracheotomy steps use the shared admission test, so
                // patients failing it fall through to the 999 and extracardiac steps.
                isItem = SetOpItemToSekThoraxverschluss();
            }

            if (!isItem)
            {
                isItem = SetOpItemToRethorakotomie();
            }

            if (!isItem)
            {
                isItem = SetOpItemToPunktionstracheotomie();
            }

            if (!isItem)
            {
                isItem = SetOpItemToChirurgischeTracheotomie();
            }

            if (!isItem)
            {
                // Tested just before the catch-all so that an operation matching nothing above but
                // carrying code 999 gets "999" and is later removed by Classify.
                isItem = SetOpItemTo999();
            }

            if (!isItem)
            {
                // Last step; for Age above 17 it always produces an item, so no adult leaves the
                // cascade with ItemMain empty.
                isItem = SetOpItemToExtrakardialeEingriffe();
            }
        }

        /// <summary>
        /// Adults only (Age above 17). Codes are tried in the order 51.1, 50.1, 52.1, 52.2 and the
        /// first match wins; the first three also set IsHlm.
        /// </summary>
        private bool SetOpItemToTransplantation()
        {
            bool returnValue = false;

            if (_op.Age > 17)
            {
                if (_op.IsHerz("51.1")) // Herztransplantation
                {
                    _op.ItemMain = "51.1";
                    _op.IsHlm = true;
                }
                else if (_op.IsHerz("50.1"))
                {
                    _op.ItemMain = "50.1";
                    _op.IsHlm = true;
                }
                else if (_op.IsHerz("52.1") && _op.IsHerz("103.1"))
                {
                    // 52.1 needs code 103.1 as well; 52.1 without 103.1 falls through to the 52.2
                    // test and otherwise gives no item here.
                    _op.ItemMain = "52.1";
                    _op.IsHlm = true;
                }
                else if (_op.IsHerz("52.2"))
                {
                    // 52.2 leaves IsHlm as it was, unlike the other three items.
                    _op.ItemMain = "52.2";
                }
            }

            // Most steps end with this test: the cascade only enters a step with ItemMain empty,
            // so a non-empty value means this step chose an item.
            if (_op.ItemMain.Length > 0)
            {
                returnValue = true;
            }

            return returnValue;
        }

        /// <summary>
        /// Adults with Emah empty or "N" get 57.1, 56.1 or 55.1 when IsHlm is set and the matching
        /// .2 item otherwise; all other patients get 98cb.1 for any of the three codes. With
        /// several codes present, 57.1 is tested before 56.1 and 55.1.
        /// </summary>
        private bool SetOpItemToEigentlicheAssistDevice()
        {
            bool returnValue = false;

            // Emah empty and "N" are treated alike; Emah "J", any other Emah value, or Age not
            // above 17 sends the operation to the 98cb.1 branch.
            if (_op.Age > 17 && (_op.Emah == "" || _op.Emah == "N"))
            {
                if (_op.IsHlm)
                {
                    // Example: an adult with Emah "N", code 56.1 and IsHlm set gets 56.1; the same
                    // operation without IsHlm gets 56.2 in the branch below.
                    if (_op.IsHerz("57.1")) // HIM links
                    {
                        _op.ItemMain = "57.1";
                    }
                    else if (_op.IsHerz("56.1")) // HIM rechts
                    {
                        _op.ItemMain = "56.1";
                    }
                    else if (_op.IsHerz("55.1")) // HIM beide
                    {
                        _op.ItemMain = "55.1";
                    }
                }
                else
                {
                    if (_op.IsHerz("57.1")) // HIM links
                    {
                        _op.ItemMain = "57.2";
                    }
                    else if (_op.IsHerz("56.1")) // HIM rechts
                    {
                        _op.ItemMain = "56.2";
                    }
                    else if (_op.IsHerz("55.1")) // HIM beide
                    {
                        _op.ItemMain = "55.2";
                    }
                }
            }
            else
            {
                // All three codes lead to the same item here, so which of them is present does not
                // change the result for these patients.
                if (_op.IsHerz("57.1")) // HIM links
                {
                    _op.ItemMain = "98cb.1";
                }
                else if (_op.IsHerz("56.1")) // HIM rechts
                {
                    _op.ItemMain = "98cb.1";
                }
                else if (_op.IsHerz("55.1")) // HIM beide
                {
                    _op.ItemMain = "98cb.1";
                }
            }

            if (_op.ItemMain.Length > 0)
            {
                returnValue = true;
            }

            return returnValue;
        }

        /// <summary>
        /// Reacts only to code 53aa.1. Adults with Emah empty or "N" get 53aa.1 or 53aa.2; every
        /// other patient gets 98.1 with IsHlm set.
        /// </summary>
        private bool SetOpItemToOpsSonstigeFirst()
        {
            bool returnValue = false;

            if (_op.IsHerz("53aa.1")) // 3. Sternotomie
            {
                if (_op.Age > 17)
                {
                    if (_op.Emah == "" || _op.Emah == "N")
                    {
                        // Tested on code 103.1 itself rather than on IsHlm, so an IsHlm already
                        // true on entry without 103.1 still yields 53aa.2 and leaves the flag as
                        // it was.
                        if (_op.IsHerz("103.1")) // Herz-Lungen-Maschine
                        {
                            _op.ItemMain = "53aa.1";
                            _op.IsHlm = true;
                        }
                        else
                        {
                            _op.ItemMain = "53aa.2"; // ohne Herz-Lungen-Maschine
                        }
                    }
                    else
                    {
                        // Adults with Emah "J" or any value other than empty and "N" land here
                        // too, not only patients with Age not above 17.
                        _op.ItemMain = "98.1";
                        _op.IsHlm = true;
                    }
                }
                else
                {
                    _op.ItemMain = "98.1";
                    _op.IsHlm = true;
                }
            }

            if (_op.ItemMain.Length > 0)
            {
                returnValue = true;
            }

            return returnValue;
        }

        /// <summary>
        /// Finds an aortic item for any patient, then remaps it at the end: Age below 18 or Emah
        /// "J" turns any found item into 98.1, or into 98h.1 when code 47.2 is present. Codes are
        /// tried in the listed order, 27.1 first, then 44.1 and the 42a–42e group, then the 41, 45,
        /// 46 and 47 groups.
        /// </summary>
        private bool SetOpItemToAortenchirurgie()
        {
            bool returnValue = false;

            if (_op.IsHerz("27.1")) // Pulmonalklappe-TAK
            {
                if (_isMinimalInvasive)
                {
                    _op.ItemMain = "27.2";
                }
                else
                {
                    _op.ItemMain = "27.1";
                }
            }
            else if (_op.IsHerz("44.1")) // Ascendensinterposition
            {
                // 44.1 and the 42a–42e codes set IsHlm whether or not code 103.1 is present; for
                // example 42b.1 alone gives 42b.1 with IsHlm true.
                _op.ItemMain = "44.1";
                _op.IsHlm = true;
            }
            else if (_op.IsHerz("42a.1")) // Aortenbogen
            {
                _op.ItemMain = "42a.1";
                _op.IsHlm = true;
            }
            else if (_op.IsHerz("42b.1")) // Descendes
            {
                _op.ItemMain = "42b.1";
                _op.IsHlm = true;
            }
            else if (_op.IsHerz("42c.1")) // Aorta ab
            {
                _op.ItemMain = "42c.1";
                _op.IsHlm = true;
            }
            else if (_op.IsHerz("42d.1")) // Aortenbogen elephant trunk
            {
                _op.ItemMain = "42d.1";
                _op.IsHlm = true;
            }
            else if (_op.IsHerz("42e.1")) // Aortenbogen Arch-int Open Stent
            {
                _op.ItemMain = "42e.1";
                _op.IsHlm = true;
            }
            else
            {
                // 41.1 together with code 1.1, 2.1 or 3.1 becomes 43.1; 41.1 without any of them
                // becomes 41.1 in the block below.
                if (_op.IsHerz("41.1")) // Aneurysma am Sinus Valsalvae
                {
                    if (_op.IsHerz("1.1") || _op.IsHerz("2.1") || _op.IsHerz("3.1"))
                    {
                        _op.ItemMain = "43.1";
                        _op.IsHlm = true;
                    }
                }

                // Still empty unless the 43.1 rule just fired, since the step starts with ItemMain
                // empty.
                if (_op.ItemMain.Length < 1)
                {
                    if (_op.IsHerz("41.1")) // Aneurysma am Sinus Valsalvae
                    {
                        _op.ItemMain = "41.1";
                        _op.IsHlm = true;
                    }
                    else if (_op.IsHerz("45.2") && _op.IsHerz("103.1")) // Dachaufnähung HLM
                    {
                        // The 45, 46 and 47 groups are recorded as .2 codes; with code 103.1 they
                        // become the .1 item with IsHlm set, without it they keep .2 and IsHlm is
                        // set to false, clearing a flag that was true on entry. Example: 46.2 and
                        // 103.1 give 46.1; 46.2 alone gives 46.2.
                        _op.ItemMain = "45.1";
                        _op.IsHlm = true;
                    }
                    else if (_op.IsHerz("45.2"))
                    {
                        _op.ItemMain = "45.2";
                        _op.IsHlm = false;
                    }
                    else if (_op.IsHerz("46.2") && _op.IsHerz("103.1")) // T2-Aortenbogen HLM
                    {
                        _op.ItemMain = "46.1";
                        _op.IsHlm = true;
                    }
                    else if (_op.IsHerz("46.2"))
                    {
                        _op.ItemMain = "46.2";
                        _op.IsHlm = false;
                    }
                    else if (_op.IsHerz("47.2") && _op.IsHerz("103.1")) // Improvisierte Armarterie
                    {
                        _op.ItemMain = "47.1";
                        _op.IsHlm = true;
                    }
                    else if (_op.IsHerz("47.2"))
                    {
                        _op.ItemMain = "47.2";
                        _op.IsHlm = false;
                    }
                }
            }

            if (_op.ItemMain.Length > 0)
            {
                // Example: Age 12 with 44.1 gives 44.1, then 98.1 with IsHlm still true; Age 12
                // with 47.2 and no 103.1 gives 47.2, then 98h.1. Patients with Age not below 18
                // and Emah other than "J" keep the item found above.
                if (_op.Age < 18 || _op.Emah == "J")
                {
                    if (_op.IsHerz("47.2"))
                    {
                        _op.ItemMain = "98h.1";
                        returnValue = true;
                    }
                    else
                    {
                        _op.ItemMain = "98.1";
                        returnValue = true;
                    }
                }
                else
                {
                    returnValue = true;
                }
            }

            return returnValue;
        }

        /// <summary>
        /// Only patients with Age above 17 and Emah empty or "N" with at least one bypass get a
        /// bypass item; its suffix comes from the first companion code matched in the listed order
        /// and from IsHlm, and SetOpItemToKoronarchirurgieItem fills in the graft digit and the
        /// extra items. If no companion code matches, no bypass item is set. The 53.13 rule at the
        /// end applies to every patient.
        /// </summary>
        private bool SetOpItemToKoronarchirurgie()
        {
            bool returnValue = false;

            if (_op.Age > 17)
            {
                if (_op.Emah == "" || _op.Emah == "N")
                {
                    // Called before BypassTotal and BypassArterial are read, here and in
                    // SetOpItemToKoronarchirurgieItem.
                    _op.SetBypassKomplett();
                    _op.SetBypassArteriell();

                    if (_op.BypassTotal > 0)
                    {
                        // The IsHlm branch and the branch without it use different suffix sets for
                        // the same companion codes. Example: 30aa.1 without 30c.1 or 30d.1 gives
                        // suffix .30 with IsHlm and .16 without.
                        if (_op.IsHlm)
                        {
                            // 30aa.1 and 30ab.1 are tested before 30c.1 and 30d.1 alone, which
                            // come before 1.1–3.1, so 30aa.1 with 30c.1 gives .32 and not .31 in
                            // this branch.
                            if (_op.IsHerz("30aa.1") || _op.IsHerz("30ab.1"))  // mitral
                            {
                                if (_op.IsHerz("30c.1") || _op.IsHerz("30d.1"))  // trikuspidal
                                {
                                    SetOpItemToKoronarchirurgieItem("3", ".32");
                                }
                                else
                                {
                                    SetOpItemToKoronarchirurgieItem("3", ".30");
                                }
                            }
                            else if (_op.IsHerz("30c.1") || _op.IsHerz("30d.1"))  // trikuspidal
                            {
                                SetOpItemToKoronarchirurgieItem("3", ".31");
                            }
                            else if (_op.IsHerz("1.1") || _op.IsHerz("2.1") || _op.IsHerz("3.1")) // Aortenklappe
                            {
                                // Codes 1.1–3.1 are refined by a second code: 5.1, 6.1 or 7.1
                                // gives .7, 8.1 gives .8, and neither gives .4.
                                if (_op.IsHerz("5.1") || _op.IsHerz("6.1") || _op.IsHerz("7.1")) // Pulmonalklappe
                                {
                                    SetOpItemToKoronarchirurgieItem("3", ".7");
                                }
                                else if (_op.IsHerz("8.1"))  // Tricuspidalklappe
                                {
                                    SetOpItemToKoronarchirurgieItem("3", ".8");
                                }
                                else
                                {
                                    SetOpItemToKoronarchirurgieItem("3", ".4");
                                }
                            }
                            else if (_op.IsHerz("5.1") || _op.IsHerz("6.1") || _op.IsHerz("7.1")) // Pulmonalklappe
                            {
                                SetOpItemToKoronarchirurgieItem("3", ".5");
                            }
                            else if (_op.IsHerz("8.1"))  // Tricuspidalklappe
                            {
                                SetOpItemToKoronarchirurgieItem("3", ".6");
                            }
                            else if (_op.IsHerz("32.3")) // LVAD
                            {
                                SetOpItemToKoronarchirurgieItem("3", ".3");
                            }
                            else if (_op.IsHerz("107.1")) // Kardiale Tumoren
                            {
                                SetOpItemToKoronarchirurgieItem("3", ".9");
                            }
                            else if (_op.IsHerz("53.13")) // Aneurysma Herz
                            {
                                SetOpItemToKoronarchirurgieItem("3", ".24");
                            }
                            else if (_op.IsHerz("33.13") || _op.IsHerz("32.13") || _op.IsHerz("31.13"))
                            {
                                SetOpItemToKoronarchirurgieItem("3", ".23");
                            }
                            else if (_op.IsHerz("35.21") || _op.IsHerz("35.11") || _op.IsHerz("34.21") || _op.IsHerz("34.11") ||
                                    _op.IsHerz("33.21") || _op.IsHerz("33.11") || _op.IsHerz("32.21") || _op.IsHerz("32.11") ||
                                    _op.IsHerz("31.21") || _op.IsHerz("31.11"))
                            {
                                SetOpItemToKoronarchirurgieItem("3", ".21");
                            }
                            else if (_op.IsHerz("33.12") || _op.IsHerz("32.12") ||
                                    _op.IsHerz("31.12"))
                            {
                                SetOpItemToKoronarchirurgieItem("3", ".22");
                            }
                        }
                        else
                        {
                            // Without IsHlm the groups ending in .13, .11 and .12 take codes from
                            // the 31–35, 39 and 40 series and give suffixes .13, .11 and .12; for
                            // example 39.11 alone gives suffix .11.
                            if (_op.IsHerz("30aa.1") || _op.IsHerz("30ab.1")) // mitral
                            {
                                if (_op.IsHerz("30c.1") || _op.IsHerz("30d.1")) // trikuspidal
                                {
                                    SetOpItemToKoronarchirurgieItem("3", ".18");
                                }
                                else
                                {
                                    SetOpItemToKoronarchirurgieItem("3", ".16");
                                }
                            }
                            else if (_op.IsHerz("30c.1") || _op.IsHerz("30d.1")) // trikuspidal
                            {
                                SetOpItemToKoronarchirurgieItem("3", ".17");
                            }
                            else if (_op.IsHerz("107.1")) // Kardiale Tumoren
                            {
                                SetOpItemToKoronarchirurgieItem("3", ".15");
                            }
                            else if (_op.IsHerz("53.23")) // Aneurysma Herz
                            {
                                SetOpItemToKoronarchirurgieItem("3", ".14");
                            }
                            else if (_op.IsHerz("33.13") || _op.IsHerz("32.13") || _op.IsHerz("31.13") ||
                                    _op.IsHerz("34.13") || _op.IsHerz("35.13") || _op.IsHerz("39.13") || _op.IsHerz("40.13"))
                            {
                                SetOpItemToKoronarchirurgieItem("3", ".13");
                            }
                            else if (_op.IsHerz("31.11") || _op.IsHerz("32.11") || _op.IsHerz("33.11") ||
                                    _op.IsHerz("34.11") || _op.IsHerz("35.11") || _op.IsHerz("39.11") || _op.IsHerz("40.11"))
                            {
                                SetOpItemToKoronarchirurgieItem("3", ".11");
                            }
                            else if (_op.IsHerz("31.12") || _op.IsHerz("32.12") || _op.IsHerz("33.12") ||
                                    _op.IsHerz("34.12") || _op.IsHerz("35.12") || _op.IsHerz("39.12") || _op.IsHerz("40.12"))
                            {
                                SetOpItemToKoronarchirurgieItem("3", ".12");
                            }
                        }
                    }
                }
            }

            // Runs after the age and Emah checks and outside them, so any operation with 53.13
            // leaves with 53.13 (IsHlm set) or 53.23 (not set), replacing a bypass item chosen
            // above; ItemSecond and ItemThird written for that bypass item stay on the operation.
            if (_op.IsHerz("53.13"))
            {
                _op.ItemMain = _op.IsHlm ? "53.13" : "53.23";
            }

            if (_op.ItemMain.Length > 0)
            {
                returnValue = true;
            }

            return returnValue;
        }

        /// <summary>
        /// Builds ItemMain as start + graft digit + end, the digit being BypassTotal capped at 5,
        /// or 0 when BypassTotal is 0 or below. With all bypasses arterial it also writes
        /// ItemSecond, the digit raised by 5 and carried into start past 9; with any arterial
        /// bypass it writes ItemThird, ItemMain's second character raised by 35. Example: start
        /// "3", end ".30", three bypasses all arterial give ItemMain 33.30, ItemSecond 38.30,
        /// ItemThird 338.30.
        /// </summary>
        private void SetOpItemToKoronarchirurgieItem(string start, string end)
        {
            int graftDigit = 0;

            // Counts above 5 collapse to 5: BypassTotal 7 gives the same digit as 5.
            if (_op.BypassTotal > 4)
            {
                graftDigit = 5;
            }
            else if (_op.BypassTotal > 3)
            {
                graftDigit = 4;
            }
            else if (_op.BypassTotal > 2)
            {
                graftDigit = 3;
            }
            else if (_op.BypassTotal > 1)
            {
                graftDigit = 2;
            }
            else if (_op.BypassTotal > 0)
            {
                graftDigit = 1;
            }

            _op.ItemMain = start + graftDigit.ToString(CultureInfo.InvariantCulture) + end;

            // Needs every bypass to be arterial; with BypassTotal 3 and BypassArterial 2
            // ItemSecond is not written and keeps whatever value it had.
            if (_op.BypassTotal == _op.BypassArterial && _op.BypassArterial > 0)
            {
                graftDigit += 5;

                // Carry: five arterial bypasses with start "3" and end ".4" give graftDigit 10, so
                // start becomes "4" and the digit 0, producing ItemSecond 40.4 instead of 310.4.
                // start must parse as an integer; every caller in this class passes "3".
                if (graftDigit > 9)
                {
                    start = Convert.ToString(Convert.ToInt32(start, CultureInfo.InvariantCulture) + 1, CultureInfo.InvariantCulture);
                    graftDigit -= 10;
                }
                _op.ItemSecond = start + graftDigit.ToString(CultureInfo.InvariantCulture) + end;
            }

            // Takes ItemMain's second character, which is the graft digit because start is one
            // character, and keeps the text before and after it. Example: ItemMain 35.4 gives 5 +
            // 35 = 40 and ItemThird 340.4; ItemMain 31.16 with one arterial bypass gives 1 + 35 =
            // 36 and ItemThird 336.16.
            if (_op.BypassArterial > 0)
            {
                string thirdDigits = _op.ItemMain.Substring(1, 1);
                thirdDigits = Convert.ToString(Convert.ToInt32(thirdDigits, CultureInfo.InvariantCulture) + 35, CultureInfo.InvariantCulture);
                _op.ItemThird = _op.ItemMain[..1] + thirdDigits + _op.ItemMain[2..];
            }
        }

        /// <summary>
        /// Adults (Age above 17) with Emah empty or "N" only. Codes are tried as 30a.1, then the
        /// 30aa/30ab plus 30c/30d pair (30e), then 30f.1, 30g.1, the single codes 30aa.1 and
        /// 30ab.1, and last 30c.1 and 30d.1; each gives its .1 item with IsHlm and its .2 item
        /// without.
        /// </summary>
        private bool SetOpItemToKlappenchirurgieKathetergestuetzt()
        {
            bool returnValue = false;

            if (_op.Age > 17)
            {
                if (_op.Emah == "" || _op.Emah == "N")
                {
                    // 30a.1 is tested first and ignores the other codes: with IsHlm it gives
                    // 30a.1, without it 30a.2.
                    if (_op.IsHerz("30a.1") && _op.IsHlm) // mitral kathetergestützt HLM
                    {
                        _op.ItemMain = "30a.1";
                    }
                    else if (_op.IsHerz("30a.1")) // mitral Eversion
                    {
                        _op.ItemMain = "30a.2";
                    }
                    else
                    {
                        // The pair needs 30aa.1 or 30ab.1 together with 30c.1 or 30d.1; with IsHlm
                        // it gives 30e.1, without it 30e.2, and it is tested before the single
                        // codes, so such an operation gets 30e and not 30aa.
                        if ((_op.IsHerz("30aa.1") || _op.IsHerz("30ab.1")) && // Mitralklappe
                            (_op.IsHlm && (_op.IsHerz("30c.1") || _op.IsHerz("30d.1")))) // Trikuspidalklappe
                        {
                            _op.ItemMain = "30e.1";
                        }
                        else if ((_op.IsHerz("30aa.1") || _op.IsHerz("30ab.1")) && // Mitralklappe
                                    (_op.IsHerz("30c.1") || _op.IsHerz("30d.1"))) // Trikuspidalklappe
                        {
                            _op.ItemMain = "30e.2";
                        }
                        else if (_op.IsHerz("30f.1") && _op.IsHlm) // mitral Naht kathetergestützt HLM
                        {
                            _op.ItemMain = "30f.1";
                        }
                        else if (_op.IsHerz("30f.1")) // mitral Naht kathetergestützt
                        {
                            _op.ItemMain = "30f.2";
                        }
                        else if (_op.IsHerz("30g.1") && _op.IsHlm) // trikuspidal kathetergestützt HLM
                        {
                            _op.ItemMain = "30g.1";
                        }
                        else if (_op.IsHerz("30g.1")) // trikuspidal kathetergestützt
                        {
                            _op.ItemMain = "30g.2";
                        }
                        else
                        {

                            if (_op.IsHerz("30aa.1") && _op.IsHlm) // mitral kathetergestützt HLM
                                                                   // ergänzend die folgende Prüfung etc.
                            {
                                // 30aa.1 or 30ab.1 is skipped when code 106 is present with 1.1 or
                                // 2.1; the operation then goes on to the 30c/30d tests below and,
                                // if none matches, leaves this step without an item.
                                if (!(_op.IsHerz("106") && (_op.IsHerz("1.1") || _op.IsHerz("2.1"))))
                                {
                                    _op.ItemMain = "30aa.1";
                                }
                            }
                            else if (_op.IsHerz("30aa.1")) // mitral kathetergestützt
                            {
                                if (!(_op.IsHerz("106") && (_op.IsHerz("1.1") || _op.IsHerz("2.1"))))
                                {
                                    _op.ItemMain = "30aa.2";
                                }
                            }
                            else if (_op.IsHerz("30ab.1") && _op.IsHlm) // mitral Ringraffung HLM
                            {
                                if (!(_op.IsHerz("106") && (_op.IsHerz("1.1") || _op.IsHerz("2.1"))))
                                {
                                    _op.ItemMain = "30ab.1";
                                }
                            }
                            else if (_op.IsHerz("30ab.1")) // mitral Ringraffung
                            {
                                if (!(_op.IsHerz("106") && (_op.IsHerz("1.1") || _op.IsHerz("2.1"))))
                                {
                                    _op.ItemMain = "30ab.2";
                                }
                            }

                            // Reached when no 30aa/30ab item was set, including when the 106 rule
                            // above blocked one.
                            if (_op.ItemMain.Length < 1)
                            {
                                if (_op.IsHerz("30c.1") && _op.IsHlm) // trikuspidal kathetergestützt HLM
                                {
                                    _op.ItemMain = "30c.1";
                                }
                                else if (_op.IsHerz("30c.1")) // trikuspidal Eversion
                                {
                                    _op.ItemMain = "30c.2";
                                }
                                else if (_op.IsHerz("30d.1") && _op.IsHlm) // trikuspidal Ringraffung HLM
                                {
                                    _op.ItemMain = "30d.1";
                                }
                                else if (_op.IsHerz("30d.1")) // trikuspidal Ringraffung
                                {
                                    _op.ItemMain = "30d.2";
                                }
                            }
                        }
                    }
                }
            }

            if (_op.ItemMain.Length > 0)
            {
                string valveItem = _op.ItemMain;

                // For these items the coronary step is run from here so that bypass grafts in the
                // same operation can replace the valve item with a combined bypass item; its
                // return value is not used, and the valve item stays when no bypass item is built.
                // Example: adult, IsHlm, 30aa.1 and 30c.1, three arterial bypasses give 30e.1
                // here, then 33.32, ItemSecond 38.32, ItemThird 338.32.
                if (valveItem == "30aa.1" || valveItem == "30aa.2" ||
                    valveItem == "30ab.1" || valveItem == "30ab.2" ||
                    valveItem == "30c.1" || valveItem == "30c.2" ||
                    valveItem == "30d.1" || valveItem == "30d.2" ||
                    valveItem == "30e.1" || valveItem == "30e.2"
                    )
                {
                    SetOpItemToKoronarchirurgie();
                    if (_op.ItemMain.Length < 1)
                    {
                        _op.ItemMain = valveItem;
                    }
                }

                // Returns true for any item set in this step, whether or not the coronary step
                // replaced it; 30a, 30f and 30g items skip the coronary call.
                returnValue = true;
            }

            return returnValue;
        }

        /// <summary>
        /// Adults (Age above 17) with Emah empty or "N" only. 30.1 is checked first; then
        /// combinations of three code groups, then pairs, then single codes, and finally 108.1.
        /// Each result is the .1 item, or the .2 item when _isMinimalInvasive is set.
        /// </summary>
        private bool SetOpItemToKlappenchirurgie()
        {
            bool returnValue = false;

            if (_op.Age > 17)
            {
                if (_op.Emah == "" || _op.Emah == "N")
                {
                    // 30.1 wins over every combination; for example 30.1 together with 1.1 and 8.1
                    // gives 30.1.
                    if (_op.IsHerz("30.1"))
                    {
                        if (_isMinimalInvasive)
                        {
                            _op.ItemMain = "30.2";
                        }
                        else
                        {
                            _op.ItemMain = "30.1";
                        }
                    }
                    else
                    {
                        // Groups: 1.1–4.1, 5.1–8.1, 9.1–12.1 and 13.1–16.1. One code from each of
                        // the first two groups plus one from 13.1–16.1 gives 28, plus one from
                        // 9.1–12.1 gives 29. Example: 1.1, 5.1 and 13.1 give 28.1, not 17.1. In
                        // the pairs that follow, 4.1 is kept apart from 1.1–3.1: with 5.1–7.1 it
                        // gives 19, with 8.1 it gives 20.
                        if ((_op.IsHerz("1.1") || _op.IsHerz("2.1") || _op.IsHerz("3.1") || _op.IsHerz("4.1")) &&
                            (_op.IsHerz("5.1") || _op.IsHerz("6.1") || _op.IsHerz("7.1") || _op.IsHerz("8.1")) &&
                            (_op.IsHerz("13.1") || _op.IsHerz("14.1") || _op.IsHerz("15.1") || _op.IsHerz("16.1")))
                        {
                            if (_isMinimalInvasive)
                            {
                                _op.ItemMain = "28.2";
                            }
                            else
                            {
                                _op.ItemMain = "28.1";
                            }
                        }
                        else if ((_op.IsHerz("1.1") || _op.IsHerz("2.1") || _op.IsHerz("3.1") || _op.IsHerz("4.1")) &&
                                (_op.IsHerz("5.1") || _op.IsHerz("6.1") || _op.IsHerz("7.1") || _op.IsHerz("8.1")) &&
                                (_op.IsHerz("9.1") || _op.IsHerz("10.1") || _op.IsHerz("11.1") || _op.IsHerz("12.1")))
                        {
                            if (_isMinimalInvasive)
                            {
                                _op.ItemMain = "29.2";
                            }
                            else
                            {
                                _op.ItemMain = "29.1";
                            }
                        }
                        else if ((_op.IsHerz("1.1") || _op.IsHerz("2.1") || _op.IsHerz("3.1")) &&
                                (_op.IsHerz("5.1") || _op.IsHerz("6.1") || _op.IsHerz("7.1")))
                        {
                            // Example: 2.1 with 6.1 gives 17.1, or 17.2 when code 105 is present.
                            if (_isMinimalInvasive)
                            {
                                _op.ItemMain = "17.2";
                            }
                            else
                            {
                                _op.ItemMain = "17.1";
                            }
                        }
                        else if ((_op.IsHerz("1.1") || _op.IsHerz("2.1") || _op.IsHerz("3.1")) && _op.IsHerz("8.1"))
                        {
                            if (_isMinimalInvasive)
                            {
                                _op.ItemMain = "18.2";
                            }
                            else
                            {
                                _op.ItemMain = "18.1";
                            }
                        }
                        else if ((_op.IsHerz("4.1")) && (_op.IsHerz("5.1") || _op.IsHerz("6.1") || _op.IsHerz("7.1")))
                        {
                            if (_isMinimalInvasive)
                            {
                                _op.ItemMain = "19.2";
                            }
                            else
                            {
                                _op.ItemMain = "19.1";
                            }
                        }
                        else if (_op.IsHerz("4.1") && _op.IsHerz("8.1"))
                        {
                            if (_isMinimalInvasive)
                            {
                                _op.ItemMain = "20.2";
                            }
                            else
                            {
                                _op.ItemMain = "20.1";
                            }
                        }
                        else if ((_op.IsHerz("5.1") || _op.IsHerz("6.1") || _op.IsHerz("7.1")) && _op.IsHerz("16.1"))
                        {
                            if (_isMinimalInvasive)
                            {
                                _op.ItemMain = "21.2";
                            }
                            else
                            {
                                _op.ItemMain = "21.1";
                            }
                        }
                        else if (((_op.IsHerz("5.1") || _op.IsHerz("6.1") || _op.IsHerz("7.1")) &&
                                (_op.IsHerz("13.1") || _op.IsHerz("14.1") || _op.IsHerz("15.1"))) ||
                                (_op.IsHerz("8.1") && (_op.IsHerz("13.1") || _op.IsHerz("14.1") || _op.IsHerz("15.1"))))
                        {
                            // 22a covers 5.1–7.1 or 8.1 together with 13.1–15.1; 16.1 is paired
                            // separately, giving 21 with 5.1–7.1 just before this rule and 22 with
                            // 8.1 just after it.
                            if (_isMinimalInvasive)
                            {
                                _op.ItemMain = "22a.2";
                            }
                            else
                            {
                                _op.ItemMain = "22a.1";
                            }
                        }
                        else if (_op.IsHerz("8.1") && _op.IsHerz("16.1"))
                        {
                            if (_isMinimalInvasive)
                            {
                                _op.ItemMain = "22.2";
                            }
                            else
                            {
                                _op.ItemMain = "22.1";
                            }
                        }
                        else if ((_op.IsHerz("1.1") || _op.IsHerz("2.1") || _op.IsHerz("3.1")) &&
                                (_op.IsHerz("13.1") || _op.IsHerz("14.1") || _op.IsHerz("15.1")))
                        {
                            if (_isMinimalInvasive)
                            {
                                _op.ItemMain = "23a.2";
                            }
                            else
                            {
                                _op.ItemMain = "23a.1";
                            }
                        }
                        else if ((_op.IsHerz("1.1") || _op.IsHerz("2.1") || _op.IsHerz("3.1")) && _op.IsHerz("16.1"))
                        {
                            if (_isMinimalInvasive)
                            {
                                _op.ItemMain = "23.2";
                            }
                            else
                            {
                                _op.ItemMain = "23.1";
                            }
                        }
                        else if (_op.IsHerz("4.1") && _op.IsHerz("16.1"))
                        {
                            if (_isMinimalInvasive)
                            {
                                _op.ItemMain = "24.2";
                            }
                            else
                            {
                                _op.ItemMain = "24.1";
                            }
                        }
                        else if ((_op.IsHerz("13.1") || _op.IsHerz("14.1") || _op.IsHerz("15.1") || _op.IsHerz("16.1")) &&
                                (_op.IsHerz("9.1") || _op.IsHerz("10.1") || _op.IsHerz("11.1") || _op.IsHerz("12.1")))
                        {
                            // 25 pairs any of 13.1–16.1 with any of 9.1–12.1; 26 pairs any of
                            // 1.1–4.1 with 9.1–12.1.
                            if (_isMinimalInvasive)
                            {
                                _op.ItemMain = "25.2";
                            }
                            else
                            {
                                _op.ItemMain = "25.1";
                            }
                        }
                        else if ((_op.IsHerz("1.1") || _op.IsHerz("2.1") || _op.IsHerz("3.1") || _op.IsHerz("4.1")) &&
                                (_op.IsHerz("9.1") || _op.IsHerz("10.1") || _op.IsHerz("11.1") || _op.IsHerz("12.1")))
                        {
                            if (_isMinimalInvasive)
                            {
                                _op.ItemMain = "26.2";
                            }
                            else
                            {
                                _op.ItemMain = "26.1";
                            }
                        }
                        else if (_op.IsHerz("1.1"))
                        {
                            // Single codes are reached only when no combination matched; 2a.1
                            // appears only here, and 108.1 at the end gives the same 30.1 or 30.2
                            // as code 30.1.
                            _op.ItemMain = _isMinimalInvasive ? "1.2" : "1.1";
                        }
                        else if (_op.IsHerz("2.1"))
                        {
                            _op.ItemMain = _isMinimalInvasive ? "2.2" : "2.1";
                        }
                        else if (_op.IsHerz("2a.1"))
                        {
                            _op.ItemMain = _isMinimalInvasive ? "2a.2" : "2a.1";
                        }
                        else if (_op.IsHerz("3.1"))
                        {
                            _op.ItemMain = _isMinimalInvasive ? "3.2" : "3.1";
                        }
                        else if (_op.IsHerz("4.1"))
                        {
                            _op.ItemMain = _isMinimalInvasive ? "4.2" : "4.1";
                        }
                        else if (_op.IsHerz("5.1"))
                        {
                            _op.ItemMain = _isMinimalInvasive ? "5.2" : "5.1";
                        }
                        else if (_op.IsHerz("6.1"))
                        {
                            _op.ItemMain = _isMinimalInvasive ? "6.2" : "6.1";
                        }
                        else if (_op.IsHerz("7.1"))
                        {
                            _op.ItemMain = _isMinimalInvasive ? "7.2" : "7.1";
                        }
                        else if (_op.IsHerz("8.1"))
                        {
                            _op.ItemMain = _isMinimalInvasive ? "8.2" : "8.1";
                        }
                        else if (_op.IsHerz("9.1"))
                        {
                            _op.ItemMain = _isMinimalInvasive ? "9.2" : "9.1";
                        }
                        else if (_op.IsHerz("10.1"))
                        {
                            _op.ItemMain = _isMinimalInvasive ? "10.2" : "10.1";
                        }
                        else if (_op.IsHerz("11.1"))
                        {
                            _op.ItemMain = _isMinimalInvasive ? "11.2" : "11.1";
                        }
                        else if (_op.IsHerz("12.1"))
                        {
                            _op.ItemMain = _isMinimalInvasive ? "12.2" : "12.1";
                        }
                        else if (_op.IsHerz("13.1"))
                        {
                            _op.ItemMain = _isMinimalInvasive ? "13.2" : "13.1";
                        }
                        else if (_op.IsHerz("14.1"))
                        {
                            _op.ItemMain = _isMinimalInvasive ? "14.2" : "14.1";
                        }
                        else if (_op.IsHerz("15.1"))
                        {
                            _op.ItemMain = _isMinimalInvasive ? "15.2" : "15.1";
                        }
                        else if (_op.IsHerz("16.1"))
                        {
                            _op.ItemMain = _isMinimalInvasive ? "16.2" : "16.1";
                        }
                        else if (_op.IsHerz("108.1")) // Klappenrekonstruktion
                        {
                            _op.ItemMain = _isMinimalInvasive ? "30.2" : "30.1";
                        }
                    }
                }
            }

            if (_op.ItemMain.Length > 0)
            {
                returnValue = true;
            }

            return returnValue;
        }

        /// <summary>
        /// Runs for every age. The first chain covers congenital and valve codes, three of them
        /// only for Age below 18, and the first code in the listed order wins. When none matches
        /// and the patient has Age below 18 or Emah "J", a second chain maps device, lead, closure
        /// and other codes to 98-series items and ends in 98h.1 as a fallback.
        /// </summary>
        private bool SetOpItemToKongenital()
        {
            bool returnValue = false;

            if (_op.IsHerz("103.1")) // Herz-Lungen-Maschine
            {
                _op.IsHlm = true;
            }

            // 93.1, 92.1 and 94.1 count only below Age 18; an older patient with them continues
            // down the chain.
            if (_op.IsHerz("93.1") && _op.Age < 18)
            {
                _op.ItemMain = "93.1"; // Vorhofseptumdefekt
            }
            else if (_op.IsHerz("92.1") && _op.Age < 18)
            {
                _op.ItemMain = "92.1"; // Offener DAP
            }
            else if (_op.IsHerz("94.1") && _op.Age < 18)
            {
                _op.ItemMain = "94.1"; // Ventrikelseptumdefekt
            }
            else if (_op.IsHerz("84.1"))
            {
                _op.ItemMain = "84.1"; // Aortenisthmusstenose
            }
            else if (_op.IsHerz("82.1"))
            {
                _op.ItemMain = "82.1"; // RVOT
            }
            else if (_op.IsHerz("80.1") && _op.IsHerz("77.1")) // DKOR mit TGA HLM
            {
                _op.ItemMain = "81.1";
            }
            else if (_op.IsHerz("79.1"))
            {
                _op.ItemMain = "79.1"; // DKOR ohne TGA
            }
            else if (_op.IsHerz("87.1"))
            {
                _op.ItemMain = "87.1"; // Norwood-Typ-Operation
            }
            else if (_op.IsHerz("80.1"))
            {
                _op.ItemMain = "80.1"; // DKOR mit TGA ohne HLM
            }
            else if (_op.IsHerz("76.1")) // ASD
            {
                _op.ItemMain = "76.1"; // ASD
            }
            else if (_op.IsHerz("83.1")) // VSD
            {
                _op.ItemMain = "83.1"; // VSD
            }
            else if (_op.IsHerz("78.1"))
            {
                _op.ItemMain = "78.1"; // Fontanoperation
            }
            else if (_op.IsHerz("97.1"))
            {
                _op.ItemMain = "97.1"; // Andere kongenitale Operationen
            }
            else if (_op.IsHerz("88.1") || _op.IsHerz("5.1") || _op.IsHerz("5.2") || _op.IsHerz("6.1") || _op.IsHerz("6.2") || _op.IsHerz("7.1") || _op.IsHerz("7.2") || _op.IsHerz("8.1") || _op.IsHerz("8.2"))
            {
                // Valve codes in both .1 and .2 forms are folded into congenital groups: 5–8 give
                // 88.1, and below 1–4 give 86.1, 13–16 give 89.1 and 9–12 give 85.1, each tested
                // together with the group's own code.
                _op.ItemMain = "88.1"; // Trikuspidal-/Pulmonalklappenoperation
            }
            else if (_op.IsHerz("86.1") || _op.IsHerz("1.1") || _op.IsHerz("1.2") || _op.IsHerz("2.1") || _op.IsHerz("2.2") || _op.IsHerz("3.1") || _op.IsHerz("3.2") || _op.IsHerz("4.1") || _op.IsHerz("4.2"))
            {
                _op.ItemMain = "86.1"; // Aortenklappenoperation
            }
            else if (_op.IsHerz("98a.1"))
            {
                _op.ItemMain = "98a.1"; // Andere AK/TK/PK-Operation
            }
            else if (_op.IsHerz("89.1") || _op.IsHerz("13.1") || _op.IsHerz("13.2") || _op.IsHerz("14.1") || _op.IsHerz("14.2") ||
                    _op.IsHerz("15.1") || _op.IsHerz("15.2") || _op.IsHerz("16.1") || _op.IsHerz("16.2"))
            {
                _op.ItemMain = "89.1"; // Mitral- / Trikuspidalklappenoperation
            }
            else if (_op.IsHerz("95.1"))
            {
                _op.ItemMain = "95.1"; // Andere Mitral- / Trikuspidalklappenoperation
            }
            else if (_op.IsHerz("85.1") || _op.IsHerz("9.1") || _op.IsHerz("9.2") || _op.IsHerz("10.1") || _op.IsHerz("10.2") ||
                    _op.IsHerz("11.1") || _op.IsHerz("11.2") || _op.IsHerz("12.1") || _op.IsHerz("12.2"))
            {
                _op.ItemMain = "85.1"; // Mitralklappenersatz
            }
            else if (_op.IsHerz("98b.1"))
            {
                _op.ItemMain = "98b.1"; // andere Herzklappenoperation
            }
            else if (_op.IsHerz("98k.1"))
            {
                _op.ItemMain = "98k.1"; // Konversion
            }
            else if (_op.IsHerz("77.1"))
            {
                _op.ItemMain = "77.1"; // Partiell anomale Lungenvenenfehlmündung PAL
            }
            else if (_op.IsHerz("91.1"))
            {
                _op.ItemMain = "91.1"; // CoA Rep.-OP
            }
            else if (_op.IsHerz("90.1"))
            {
                _op.ItemMain = "90.1"; // Anomale Lungenvenenfehlmündung TAPVR
            }
            else if (_op.IsHerz("75.1"))
            {
                _op.ItemMain = "75.1"; // ASD-Verschluss katheterinterventionell
            }
            else if (_op.IsHerz("96.1"))
            {
                _op.ItemMain = "96.1"; // Angeborene KLappenfehler: AKI, AKE, MKE, PKE, TKE
            }
            else if (_op.IsHerz("98.1"))
            {
                _op.ItemMain = "98.1"; // Sonstige Herz-Operationen > 1. OP
            }
            else if (_op.Age < 18 || _op.Emah == "J")
            {
                // Only patients with Age below 18 or Emah "J" enter. Example: Age 9 with 60.1
                // gives 98ce.1; Age 9 with 104.1 gives 98e.1; Age 9 with none of the listed codes
                // gives 98h.1.
                if (_op.IsHerz("54.1")) // HAIM-OP mit einem Herz-interaortalem Shunts
                {
                    _op.ItemMain = "98ca.1";
                }
                else if (_op.IsHerz("55.1") || _op.IsHerz("56.1") || _op.IsHerz("57.1")) // Extrakorp Assistdevice (HIM)
                {
                    _op.ItemMain = "98cb.1";
                }
                else if (_op.IsHerz("60a.1") || _op.IsHerz("60b.1") || _op.IsHerz("60c.1")) // PM Kammer
                {
                    _op.ItemMain = "98cd.1";
                }
                else if (_op.IsHerz("58.1") || _op.IsHerz("58a.1")) // PM Vorhof
                {
                    _op.ItemMain = "98cc.1";
                }
                else if (_op.IsHerz("60.1")) // ICD
                {
                    _op.ItemMain = "98ce.1";
                }
                else if (_op.IsHerz("61.10") || _op.IsHerz("61.11") || _op.IsHerz("61.12") || _op.IsHerz("61.13") ||
                        _op.IsHerz("62.10") || _op.IsHerz("62.11") || _op.IsHerz("62.12") || _op.IsHerz("62.13") ||
                        _op.IsHerz("63.10") || _op.IsHerz("63.11") || _op.IsHerz("63.12") || _op.IsHerz("63.13") ||
                        _op.IsHerz("64.11") || _op.IsHerz("64.12") || _op.IsHerz("64.13") ||
                        _op.IsHerz("65.11") || _op.IsHerz("65.12") || _op.IsHerz("65.13") ||
                        _op.IsHerz("66.10") || _op.IsHerz("66.11") || _op.IsHerz("66.12") || _op.IsHerz("66.13") ||
                        _op.IsHerz("67.1") || _op.IsHerz("68.1") || _op.IsHerz("69.1") || _op.IsHerz("70.1") || _op.IsHerz("71.1"))
                {
                    // Any lead code of the 61–71 series listed above gives the single item 98d.1.
                    _op.ItemMain = "98d.1"; // PM/ICD Sondenwechsel
                }
                else if (_op.IsHerz("104.1"))
                {
                    _op.ItemMain = "98e.1"; // Sekundärer Thoraxverschluss
                }
                else if (_op.IsHerz("99.1"))
                {
                    _op.ItemMain = "98f.1"; // Revisions-Thorakotomie
                }
                else if (_op.IsHerz("59.1"))
                {
                    _op.ItemMain = "98i.1"; // TPM
                }
                else if (_op.IsHerz("100.2") || _op.IsHerz("101.2"))
                {
                    _op.ItemMain = "98g.1"; // Chirurgische Tracheotomie
                }
                else if (_op.IsHerz("200.1") || _op.IsHerz("311.1") || _op.IsHerz("312.1") || _op.IsHerz("313.1") ||
                        _op.IsHerz("314.1") || _op.IsHerz("315.1") || _op.IsHerz("316.1") || _op.IsHerz("317.1") || _op.IsHerz("318.1") ||
                        _op.IsHerz("321.1") || _op.IsHerz("322.1") || _op.IsHerz("323.1") || _op.IsHerz("324.1") || _op.IsHerz("325.1") ||
                        _op.IsHerz("326.1") || _op.IsHerz("327.1") || _op.IsHerz("328.1") || _op.IsHerz("330.1") ||
                        _op.IsHerz("53.11") || _op.IsHerz("53.21")) // Defibr.-ICD-Implantation
                {
                    // The 3xx.1 codes, 200.1, 53.11 and 53.21 all give 98.1 for these patients.
                    _op.ItemMain = "98.1"; // Sonstige Herz-Operationen > 1. OP
                }
                else
                {
                    _op.ItemMain = "98h.1"; // Thoraxchir.Kinder sonstige 	THORK_SON
                }
            }

            if (_op.ItemMain.Length > 0)
            {
                returnValue = true;
            }
            return returnValue;
        }

        /// <summary>
        /// No Emah test. Age above 17 keeps the step's own code (53.21, 53b.1, 53a.1, 53c.1 or
        /// 53c.2, 53.11); others get 98.1. Most branches set IsHlm; 53.21 gives 53.21 only without
        /// IsHlm, while 53.21 with IsHlm, or 53.11, gives 53.11.
        /// </summary>
        private bool SetOpItemToSonstigeOp()
        {
            bool returnValue = false;

            if (_op.IsHerz("53.21") && !_op.IsHlm)
            {
                if (_op.Age > 17)
                {
                    _op.ItemMain = "53.21";
                }
                else
                {
                    _op.ItemMain = "98.1";
                }
            }
            else if (_op.IsHerz("53b.1")) // 2. Sternotomie
            {
                if (_op.Age > 17)
                {
                    _op.ItemMain = "53b.1";
                    _op.IsHlm = true;
                }
                else
                {
                    _op.ItemMain = "98.1";
                    _op.IsHlm = true;
                }
            }
            else if (_op.IsHerz("53a.1")) // 3. Sternotomie HLM
            {
                if (_op.Age > 17)
                {
                    _op.ItemMain = "53a.1";
                    _op.IsHlm = true;
                }
                else
                {
                    _op.ItemMain = "98.1";
                    _op.IsHlm = true;
                }
            }
            else if (_op.IsHerz("53c.1") && _op.IsHerz("103.1")) // E-Chir. HLM
            {
                // 53c.1 is split on code 103.1 itself: with it an adult gets 53c.1 and IsHlm,
                // without it 53c.2 with IsHlm left as it was.
                if (_op.Age > 17)
                {
                    _op.ItemMain = "53c.1";
                    _op.IsHlm = true;
                }
                else
                {
                    _op.ItemMain = "98.1";
                    _op.IsHlm = true;
                }
            }
            else if (_op.IsHerz("53c.1")) // E-Chir.
            {
                if (_op.Age > 17)
                {
                    _op.ItemMain = "53c.2";
                }
                else
                {
                    _op.ItemMain = "98.1";
                    _op.IsHlm = true;
                }
            }
            else if ((_op.IsHerz("53.21") && _op.IsHlm) || _op.IsHerz("53.11")) // Mediane Sternotomie Herz
            {
                if (_op.Age > 17)
                {
                    _op.ItemMain = "53.11";
                    _op.IsHlm = true;
                }
                else
                {
                    _op.ItemMain = "98.1";
                    _op.IsHlm = true;
                }
            }

            if (_op.ItemMain.Length > 0)
            {
                returnValue = true;
            }
            return returnValue;
        }

        /// <summary>
        /// Maps codes 311.2 to 330.2 to their .1 form when IsHlm is set and keeps the .2 form
        /// otherwise; the first code in the listed order wins, and the .1 forms themselves are not
        /// tested here.
        /// </summary>
        private bool SetOpItemToArrhythmiechirurgie()
        {
            bool returnValue = false;

            // Admission test shared by most later steps: Age above 17 with Emah empty, or Emah "J"
            // or "N" at any age. Age not above 17 with Emah empty, or any other Emah value, fails.
            // Example: Age 10 with Emah "N" passes; Age 40 with Emah "X" fails.
            if ((_op.Age > 17 && _op.Emah == "") || _op.Emah == "J" || _op.Emah == "N")
            {
                if (_op.IsHlm)
                {
                    if (_op.IsHerz("311.2")) // Sinusknotenmodifikation bei Sinus-Tachykardie
                    {
                        _op.ItemMain = "311.1";
                    }
                    else if (_op.IsHerz("312.2")) // Sinusknotenmodifikation im Rahmen einer WPW-Op
                    {
                        _op.ItemMain = "312.1";
                    }
                    else if (_op.IsHerz("313.2")) // Fokale Ablation innerhalb der Venentaschen
                    {
                        _op.ItemMain = "313.1";
                    }
                    else if (_op.IsHerz("314.2")) // Ablation von Mitralisthmus-abhängigen Reentry-Tachykardien
                    {
                        _op.ItemMain = "314.1";
                    }
                    else if (_op.IsHerz("315.2")) // Ablation von Trikuspidalisthmus-abhängigen Reentry-Tachykardien
                    {
                        _op.ItemMain = "315.1";
                    }
                    else if (_op.IsHerz("316.2")) // Ablation AV-Knoten-Reentry-Tachykardien
                    {
                        _op.ItemMain = "316.1";
                    }
                    else if (_op.IsHerz("317.2")) // Ablation AV Modulation bei AV-Knoten-Reentry-Tachykardien
                    {
                        _op.ItemMain = "317.1";
                    }
                    else if (_op.IsHerz("318.2")) // Ablation von Akzessorischen Bündeln (WPW-Syndrom)
                    {
                        _op.ItemMain = "318.1";
                    }
                    else if (_op.IsHerz("321.2")) // Ablation fokaler Kammertachykardien, Perfusionspflichtig bzw im HLM
                    {
                        _op.ItemMain = "321.1";
                    }
                    else if (_op.IsHerz("322.2")) // Ablation fokaler Kammertachykardien, Perfusionspflichtig bzw im HLM
                    {
                        _op.ItemMain = "322.1";
                    }
                    else if (_op.IsHerz("323.2")) // Kreisen lassen von Kammertachykardien
                    {
                        _op.ItemMain = "323.1";
                    }
                    else if (_op.IsHerz("324.2")) // Anatomische Kammertachykardie-Ablation
                    {
                        _op.ItemMain = "324.1";
                    }
                    else if (_op.IsHerz("325.2")) // Ablation von autonomen ventrikulären Kammerextrasystolen
                    {
                        _op.ItemMain = "325.1";
                    }
                    else if (_op.IsHerz("326.2")) // Epicardiale VT-Ablation im HLM
                    {
                        _op.ItemMain = "326.1";
                    }
                    else if (_op.IsHerz("327.2")) // Isolation des linken Vorhofohres in herzchirurgischen Eingriffen
                    {
                        _op.ItemMain = "327.1";
                    }
                    else if (_op.IsHerz("328.2")) // Pulmonalvenenisolation bei Vorhofflimmern
                    {
                        _op.ItemMain = "328.1";
                    }
                    else if (_op.IsHerz("330.2")) // Perfusionspflichtige Epikard-Ablation
                    {
                        _op.ItemMain = "330.1";
                    }
                }
                else
                {
                    if (_op.IsHerz("311.2")) // Sinusknotenmodifikation bei Sinus-Tachykardie
                    {
                        _op.ItemMain = "311.2";
                    }
                    else if (_op.IsHerz("312.2")) // Sinusknotenmodifikation im Rahmen einer WPW-Op
                    {
                        _op.ItemMain = "312.2";
                    }
                    else if (_op.IsHerz("313.2")) // Fokale Ablation innerhalb der Venentaschen
                    {
                        _op.ItemMain = "313.2";
                    }
                    else if (_op.IsHerz("314.2")) // Ablation von Mitralisthmus-abhängigen Reentry-Tachykardien
                    {
                        _op.ItemMain = "314.2";
                    }
                    else if (_op.IsHerz("315.2")) // Ablation von Trikuspidalisthmus-abhängigen Reentry-Tachykardien
                    {
                        _op.ItemMain = "315.2";
                    }
                    else if (_op.IsHerz("316.2")) // Ablation AV-Knoten-Reentry-Tachykardien
                    {
                        _op.ItemMain = "316.2";
                    }
                    else if (_op.IsHerz("317.2")) // Ablation AV Modulation bei AV-Knoten-Reentry-Tachykardien
                    {
                        _op.ItemMain = "317.2";
                    }
                    else if (_op.IsHerz("318.2")) // Ablation von Akzessorischen Bündeln (WPW-Syndrom)
                    {
                        _op.ItemMain = "318.2";
                    }
                    else if (_op.IsHerz("321.2")) // Ablation fokaler Kammertachykardien, Perfusionspflichtig bzw im HLM
                    {
                        _op.ItemMain = "321.2";
                    }
                    else if (_op.IsHerz("322.2")) // Ablation fokaler Kammertachykardien, Perfusionspflichtig bzw im HLM
                    {
                        _op.ItemMain = "322.2";
                    }
                    else if (_op.IsHerz("323.2")) // Kreisen lassen von Kammertachykardien
                    {
                        _op.ItemMain = "323.2";
                    }
                    else if (_op.IsHerz("324.2")) // Anatomische Kammertachykardie-Ablation
                    {
                        _op.ItemMain = "324.2";
                    }
                    else if (_op.IsHerz("325.2")) // Ablation von autonomen ventrikulären Kammerextrasystolen
                    {
                        _op.ItemMain = "325.2";
                    }
                    else if (_op.IsHerz("326.2")) // Epicardiale VT-Ablation im HLM
                    {
                        _op.ItemMain = "326.2";
                    }
                    else if (_op.IsHerz("327.2")) // Isolation des linken Vorhofohres in herzchirurgischen Eingriffen
                    {
                        _op.ItemMain = "327.2";
                    }
                    else if (_op.IsHerz("328.2")) // Pulmonalvenenisolation bei Vorhofflimmern
                    {
                        _op.ItemMain = "328.2";
                    }
                    else if (_op.IsHerz("330.2")) // Perfusionspflichtige Epikard-Ablation
                    {
                        _op.ItemMain = "330.2";
                    }
                }

                // Inside the admission test, so a failing patient returns false without ItemMain
                // being checked.
                if (_op.ItemMain.Length > 0)
                {
                    returnValue = true;
                }
            }

            return returnValue;
        }

        /// <summary>
        /// 53.13 counts only with IsHlm, 53.23 with or without it; for example 53.23 with IsHlm set
        /// gives 53.23.
        /// </summary>
        private bool SetOpItemToTmr()
        {
            bool returnValue = false;

            if ((_op.IsHerz("53.13")) && _op.IsHlm) // TMR mit Reanimation
            {
                _op.ItemMain = "53.13";
                _op.IsHlm = true;
            }
            else if ((_op.IsHerz("53.23"))) // TMR ohne Reanimation
            {
                _op.ItemMain = "53.23";
            }

            if (_op.ItemMain.Length > 0)
            {
                returnValue = true;
            }
            return returnValue;
        }

        /// <summary>
        /// Same admission test as the arrhythmia step. 49.1 gives 49.1 only with IsHlm; 49.2 gives
        /// 49.2. Example: 49.1 without IsHlm and no 49.2 gives no item, and the cascade moves on.
        /// </summary>
        private bool SetOpItemToEAthoracica()
        {
            bool returnValue = false;

            if ((_op.Age > 17 && _op.Emah == "") || _op.Emah == "J" || _op.Emah == "N")
            {
                if ((_op.IsHerz("49.1")) && _op.IsHlm) // Intervention an V.cava/Vorhofbereich mel, HLM
                {
                    _op.ItemMain = "49.1";
                    _op.IsHlm = true;
                }
                else if ((_op.IsHerz("49.2"))) // Intervention an V.cava/Vorhofbereich mel, ohne HLM
                {
                    _op.ItemMain = "49.2";
                }

                if (_op.ItemMain.Length > 0)
                {
                    returnValue = true;
                }
            }

            return returnValue;
        }

        /// <summary>
        /// Same mapping for 48.1 and 48.2 as the thoracic step. Patients failing the admission test
        /// who carry 48.1 get 98h.1, and that branch returns true directly.
        /// </summary>
        private bool SetOpItemToEAabdominalis()
        {
            bool returnValue = false;

            if ((_op.Age > 17 && _op.Emah == "") || _op.Emah == "J" || _op.Emah == "N")
            {
                if ((_op.IsHerz("48.1")) && _op.IsHlm) // Intervention an V.cava/Vorhofbereich mel, HLM
                {
                    _op.ItemMain = "48.1";
                    _op.IsHlm = true;
                }
                else if ((_op.IsHerz("48.2"))) // Intervention an V.cava/Vorhofbereich mel, ohne HLM
                {
                    _op.ItemMain = "48.2";
                }

                if (_op.ItemMain.Length > 0)
                {
                    returnValue = true;
                }
            }
            else if ((_op.IsHerz("48.1")))
            {
                _op.ItemMain = "98h.1"; // Thoraxchir.Kinder sonstige
                returnValue = true;
            }

            return returnValue;
        }

        /// <summary>
        /// One code, 200.1, split by IsHlm into 200.1 or 200.2, behind the shared admission test.
        /// </summary>
        private bool SetOpItemToEta()
        {
            bool returnValue = false;

            if ((_op.Age > 17 && _op.Emah == "") || _op.Emah == "J" || _op.Emah == "N")
            {
                if ((_op.IsHerz("200.1")) && _op.IsHlm) // ETA intrakardiale Drucksonde mit HLM durchgeführt
                {
                    _op.ItemMain = "200.1";
                    _op.IsHlm = true;
                }
                else if ((_op.IsHerz("200.1"))) // ETA intrakardiale Drucksonde ohne HLM
                {
                    _op.ItemMain = "200.2";
                }

                if (_op.ItemMain.Length > 0)
                {
                    returnValue = true;
                }
            }

            return returnValue;
        }

        /// <summary>
        /// Shared admission test; then 54.1, 60a.1, 60b.1, 60c.1, 58a.1, 58.1, 59.1 and 60.1 are
        /// tried in that order, and the first present gives its .1 item with IsHlm or its .2 item
        /// without. Example: 58a.1 and 60.1 without IsHlm give 58a.2.
        /// </summary>
        private bool SetOpItemToAssistDevice()
        {
            bool returnValue = false;

            if ((_op.Age > 17 && _op.Emah == "") || _op.Emah == "J" || _op.Emah == "N")
            {
                if (_op.IsHlm)
                {
                    _op.IsHlm = true;
                    if (_op.IsHerz("54.1")) // HAIM-OP
                    {
                        _op.ItemMain = "54.1";
                    }
                    else if (_op.IsHerz("60a.1")) // PM-Implantation 'Kammer'
                    {
                        _op.ItemMain = "60a.1";
                    }
                    else if (_op.IsHerz("60b.1"))
                    {
                        _op.ItemMain = "60b.1";
                    }
                    else if (_op.IsHerz("60c.1"))
                    {
                        _op.ItemMain = "60c.1";
                    }
                    else if (_op.IsHerz("58a.1")) // PM-Implantation 'Vorhof'
                    {
                        _op.ItemMain = "58a.1";
                    }
                    else if (_op.IsHerz("58.1"))
                    {
                        _op.ItemMain = "58.1";
                    }
                    else if (_op.IsHerz("59.1")) // TPM-Elektroden
                    {
                        _op.ItemMain = "59.1";
                    }
                    else if (_op.IsHerz("60.1")) // ICD
                    {
                        _op.ItemMain = "60.1";
                    }
                }
                else
                {
                    if (_op.IsHerz("54.1")) // HAIM-OP
                    {
                        _op.ItemMain = "54.2";
                    }
                    else if (_op.IsHerz("60a.1")) // PM-Implantation 'Kammer'
                    {
                        _op.ItemMain = "60a.2";
                    }
                    else if (_op.IsHerz("60b.1"))
                    {
                        _op.ItemMain = "60b.2";
                    }
                    else if (_op.IsHerz("60c.1"))
                    {
                        _op.ItemMain = "60c.2";
                    }
                    else if (_op.IsHerz("58a.1")) // PM-Implantation 'Vorhof'
                    {
                        _op.ItemMain = "58a.2";
                    }
                    else if (_op.IsHerz("58.1"))
                    {
                        _op.ItemMain = "58.2";
                    }
                    else if (_op.IsHerz("59.1")) // TPM-Elektroden
                    {
                        _op.ItemMain = "59.2";
                    }
                    else if (_op.IsHerz("60.1")) // ICD
                    {
                        _op.ItemMain = "60.2";
                    }
                }
                if (_op.ItemMain.Length > 0)
                {
                    returnValue = true;
                }
            }

            return returnValue;
        }

        /// <summary>
        /// Shared admission test. With IsHlm each lead code keeps its value; without it the first
        /// digit after the dot changes from 1 to 2, e.g. 64.13 to 64.23, 61.10 to 61.20, and 67.1
        /// to 67.2. The .13 codes are tested before .12, .11 and .10, and the 67–71 codes last, so
        /// the first match in that order wins.
        /// </summary>
        private bool SetOpItemToSchrittmacherDefi()
        {
            bool returnValue = false;

            if ((_op.Age > 17 && _op.Emah == "") || _op.Emah == "J" || _op.Emah == "N")
            {
                if (_op.IsHlm)
                {
                    // Schrittmacher
                    _op.IsHlm = true;
                    if (_op.IsHerz("64.13")) // 3-K Einkammer-SM
                    {
                        _op.ItemMain = "64.13";
                    }
                    else if (_op.IsHerz("65.13")) // 3-K Zweikammer-SM
                    {
                        _op.ItemMain = "65.13";
                    }
                    else if (_op.IsHerz("66.13")) // 3-K biventrikulärer SM
                    {
                        _op.ItemMain = "66.13";
                    }
                    else if (_op.IsHerz("61.13")) // 1-K Einkammer-SM
                    {
                        _op.ItemMain = "61.13";
                    }
                    else if (_op.IsHerz("62.13")) // 1-K Zweikammer-SM
                    {
                        _op.ItemMain = "62.13";
                    }
                    else if (_op.IsHerz("63.13")) // 1-K biventrikulärer SM
                    {
                        _op.ItemMain = "63.13";
                    }
                    else if (_op.IsHerz("64.12")) // 2-K Einkammer-SM unipolar
                    {
                        _op.ItemMain = "64.12";
                    }
                    else if (_op.IsHerz("65.12")) // 2-K Zweikammer-SM unipolar
                    {
                        _op.ItemMain = "65.12";
                    }
                    else if (_op.IsHerz("66.12")) // 2-K biventrikulärer SM unipolar
                    {
                        _op.ItemMain = "66.12";
                    }
                    else if (_op.IsHerz("61.12")) // 1-K Einkammer-SM unipolar
                    {
                        _op.ItemMain = "61.12";
                    }
                    else if (_op.IsHerz("62.12")) // 1-K Zweikammer-SM unipolar
                    {
                        _op.ItemMain = "62.12";
                    }
                    else if (_op.IsHerz("63.12")) // 1-K biventrikulärer SM unipolar
                    {
                        _op.ItemMain = "63.12";
                    }
                    else if (_op.IsHerz("64.11")) // 2-K Einkammer-SM bipolar
                    {
                        _op.ItemMain = "64.11";
                    }
                    else if (_op.IsHerz("65.11")) // 2-K Zweikammer-SM bipolar
                    {
                        _op.ItemMain = "65.11";
                    }
                    else if (_op.IsHerz("66.11")) // 2-K biventrikulärer SM bipolar
                    {
                        _op.ItemMain = "66.11";
                    }
                    else if (_op.IsHerz("61.11")) // 1-K Einkammer-SM bipolar
                    {
                        _op.ItemMain = "61.11";
                    }
                    else if (_op.IsHerz("62.11")) // 1-K Zweikammer-SM bipolar
                    {
                        _op.ItemMain = "62.11";
                    }
                    else if (_op.IsHerz("63.11")) // 1-K biventrikulärer SM bipolar
                    {
                        _op.ItemMain = "63.11";
                    }
                    else if (_op.IsHerz("66.10")) // 3-K biventrikulärer SM uni/bipolar
                    {
                        _op.ItemMain = "66.10";
                    }
                    else if (_op.IsHerz("61.10")) // 1-K Einkammer-SM uni/bipolar
                    {
                        _op.ItemMain = "61.10";
                    }
                    else if (_op.IsHerz("62.10")) // 1-K Zweikammer-SM uni/bipolar
                    {
                        _op.ItemMain = "62.10";
                    }
                    else if (_op.IsHerz("63.10")) // 1-K biventrikulärer SM uni/bipolar
                    {
                        _op.ItemMain = "63.10";
                    }
                    else if (_op.IsHerz("67.1")) // 4-K Einkammer-SM unipolar
                    {
                        _op.ItemMain = "67.1";
                    }
                    else if (_op.IsHerz("68.1")) // 4-K Zweikammer-SM unipolar
                    {
                        _op.ItemMain = "68.1";
                    }
                    else if (_op.IsHerz("69.1")) // 4-K Einkammer-SM bipolar
                    {
                        _op.ItemMain = "69.1";
                    }
                    else if (_op.IsHerz("70.1")) // 4-K Zweikammer-SM bipolar
                    {
                        _op.ItemMain = "70.1";
                    }
                    else if (_op.IsHerz("71.1")) // 4-K Zweikammer-ICD
                    {
                        _op.ItemMain = "71.1";
                    }
                }
                else
                {
                    // Schrittmacher
                    if (_op.IsHerz("64.13")) // 3-K Einkammer-SM
                    {
                        _op.ItemMain = "64.23";
                    }
                    else if (_op.IsHerz("65.13")) // 3-K Zweikammer-SM
                    {
                        _op.ItemMain = "65.23";
                    }
                    else if (_op.IsHerz("66.13")) // 3-K biventrikulärer SM
                    {
                        _op.ItemMain = "66.23";
                    }
                    else if (_op.IsHerz("61.13")) // 1-K Einkammer-SM
                    {
                        _op.ItemMain = "61.23";
                    }
                    else if (_op.IsHerz("62.13")) // 1-K Zweikammer-SM
                    {
                        _op.ItemMain = "62.23";
                    }
                    else if (_op.IsHerz("63.13")) // 1-K biventrikulärer SM
                    {
                        _op.ItemMain = "63.23";
                    }
                    else if (_op.IsHerz("64.12")) // 2-K Einkammer-SM unipolar
                    {
                        _op.ItemMain = "64.22";
                    }
                    else if (_op.IsHerz("65.12")) // 2-K Zweikammer-SM unipolar
                    {
                        _op.ItemMain = "65.22";
                    }
                    else if (_op.IsHerz("66.12")) // 2-K biventrikulärer SM unipolar
                    {
                        _op.ItemMain = "66.22";
                    }
                    else if (_op.IsHerz("61.12")) // 1-K Einkammer-SM unipolar
                    {
                        _op.ItemMain = "61.22";
                    }
                    else if (_op.IsHerz("62.12")) // 1-K Zweikammer-SM unipolar
                    {
                        _op.ItemMain = "62.22";
                    }
                    else if (_op.IsHerz("63.12")) // 1-K biventrikulärer SM unipolar
                    {
                        _op.ItemMain = "63.22";
                    }
                    else if (_op.IsHerz("64.11")) // 2-K Einkammer-SM bipolar
                    {
                        _op.ItemMain = "64.21";
                    }
                    else if (_op.IsHerz("65.11")) // 2-K Zweikammer-SM bipolar
                    {
                        _op.ItemMain = "65.21";
                    }
                    else if (_op.IsHerz("66.11")) // 2-K biventrikulärer SM bipolar
                    {
                        _op.ItemMain = "66.21";
                    }
                    else if (_op.IsHerz("61.11")) // 1-K Einkammer-SM bipolar
                    {
                        _op.ItemMain = "61.21";
                    }
                    else if (_op.IsHerz("62.11")) // 1-K Zweikammer-SM bipolar
                    {
                        _op.ItemMain = "62.21";
                    }
                    else if (_op.IsHerz("63.11")) // 1-K biventrikulärer SM bipolar
                    {
                        _op.ItemMain = "63.21";
                    }
                    else if (_op.IsHerz("61.10")) // 1-K Einkammer-SM uni/bipolar
                    {
                        _op.ItemMain = "61.20";
                    }
                    else if (_op.IsHerz("62.10")) // 1-K Zweikammer-SM uni/bipolar
                    {
                        _op.ItemMain = "62.20";
                    }
                    else if (_op.IsHerz("63.10")) // 1-K biventrikulärer SM uni/bipolar
                    {
                        _op.ItemMain = "63.20";
                    }
                    else if (_op.IsHerz("66.10")) // 3-K biventrikulärer SM uni/bipolar
                    {
                        _op.ItemMain = "66.20";
                    }
                    else if (_op.IsHerz("67.1")) // 4-K Einkammer-SM unipolar
                    {
                        _op.ItemMain = "67.2";
                    }
                    else if (_op.IsHerz("68.1")) // 4-K Zweikammer-SM unipolar
                    {
                        _op.ItemMain = "68.2";
                    }
                    else if (_op.IsHerz("69.1")) // 4-K Einkammer-SM bipolar
                    {
                        _op.ItemMain = "69.2";
                    }
                    else if (_op.IsHerz("70.1")) // 4-K Zweikammer-SM bipolar
                    {
                        _op.ItemMain = "70.2";
                    }
                    else if (_op.IsHerz("71.1")) // 4-K Zweikammer-ICD
                    {
                        _op.ItemMain = "71.2";
                    }
                }

                if (_op.ItemMain.Length > 0)
                {
                    returnValue = true;
                }
            }

            return returnValue;
        }

        /// <summary>
        /// No age, Emah or IsHlm condition; 73.1 is tested before 72.1 and 74.1, so an operation
        /// with several of them gets 73.1.
        /// </summary>
        private bool SetOpItemToOrganentnahme()
        {
            bool returnValue = false;

            if (_op.IsHerz("73.1")) // lung harvest
            {
                _op.ItemMain = "73.1";
            }
            else if (_op.IsHerz("72.1")) // heart harvest
            {
                _op.ItemMain = "72.1";
            }
            else if (_op.IsHerz("74.1")) // MVPA
            {
                _op.ItemMain = "74.1";
            }

            if (_op.ItemMain.Length > 0)
            {
                returnValue = true;
            }
            return returnValue;
        }

        /// <summary>
        /// Shared admission test; 104.1 gives 104.1 with IsHlm and 104.2 without.
        /// </summary>
        private bool SetOpItemToSekThoraxverschluss()
        {
            bool returnValue = false;

            if ((_op.Age > 17 && _op.Emah == "") || _op.Emah == "J" || _op.Emah == "N") // Sek.ÖR
            {
                if ((_op.IsHerz("104.1")) && _op.IsHlm) // Sek.ÖR unter HLM
                {
                    _op.IsHlm = true;
                    _op.ItemMain = "104.1";
                }
                else if ((_op.IsHerz("104.1"))) // Sek.ÖR ohne HLM
                {
                    _op.ItemMain = "104.2";
                }

                if (_op.ItemMain.Length > 0)
                {
                    returnValue = true;
                }
            }

            return returnValue;
        }

        /// <summary>
        /// Shared admission test; only code 99.1 is read, giving 99.1 with IsHlm and 99.2 without.
        /// </summary>
        private bool SetOpItemToRethorakotomie()
        {
            bool returnValue = false;

            if ((_op.Age > 17 && _op.Emah == "") || _op.Emah == "J" || _op.Emah == "N") // Rethorakotomie im Intensivbereich mit HLM durchgeführt
            {
                if ((_op.IsHerz("99.1")) && _op.IsHlm)
                {
                    _op.IsHlm = true;
                    _op.ItemMain = "99.1";
                }
                else if ((_op.IsHerz("99.1")))
                {
                    _op.ItemMain = "99.2";
                }

                if (_op.ItemMain.Length > 0)
                {
                    returnValue = true;
                }
            }

            return returnValue;
        }

        /// <summary>
        /// Shared admission test; 100.2 is taken as it is, without an IsHlm split.
        /// </summary>
        private bool SetOpItemToPunktionstracheotomie()
        {
            bool returnValue = false;

            if ((_op.Age > 17 && _op.Emah == "") || _op.Emah == "J" || _op.Emah == "N") // Punktionstracheotomie
            {
                if ((_op.IsHerz("100.2")))
                {
                    _op.ItemMain = "100.2";
                }

                if (_op.ItemMain.Length > 0)
                {
                    returnValue = true;
                }
            }

            return returnValue;
        }

        /// <summary>
        /// Shared admission test; 101.2 is taken as it is. An operation with both 100.2 and 101.2
        /// was already settled by the step before with 100.2.
        /// </summary>
        private bool SetOpItemToChirurgischeTracheotomie()
        {
            bool returnValue = false;

            if ((_op.Age > 17 && _op.Emah == "") || _op.Emah == "J" || _op.Emah == "N") // Chirurgische Tracheotomie
            {
                if ((_op.IsHerz("101.2")))
                {
                    _op.ItemMain = "101.2";
                }

                if (_op.ItemMain.Length > 0)
                {
                    returnValue = true;
                }
            }

            return returnValue;
        }

        /// <summary>
        /// Catch-all: for Age above 17 it sets 102.1 with IsHlm or 102.2 without, regardless of
        /// codes, so it returns true for every such operation; only 102.2 gets an extra ItemFourth.
        /// Other patients get 98h.1.
        /// </summary>
        private bool SetOpItemToExtrakardialeEingriffe()
        {
            bool returnValue = false;

            if (_op.Age > 17)
            {
                if (_op.IsHlm)
                {
                    _op.ItemMain = "102.1";
                    _op.IsHlm = true;
                }
                else
                {
                    _op.ItemMain = "102.2";
                    // Runs after ItemMain is set and only adds ItemFourth; operations with IsHlm
                    // get no ItemFourth from here.
                    SetOpItemToExtrakardialeEingriffeZusatz();
                }
            }
            else
            {
                if (_op.IsHlm)
                {
                    _op.IsHlm = true;
                }
                _op.ItemMain = "98h.1";
            }

            if (_op.ItemMain.Length > 0)
            {
                returnValue = true;
            }

            return returnValue;
        }

        /// <summary>
        /// Writes ItemFourth from the first matching entry of an ordered list of ordinal,
        /// case-sensitive text searches in OpsCodes; a short entry such as "5-380." matches every
        /// code that contains it. When nothing matches, ItemFourth keeps its earlier value.
        /// Example: OpsCodes containing both 5-381.02 and 8-852.30 gives ZE.001.
        /// </summary>
        private void SetOpItemToExtrakardialeEingriffeZusatz()
        {
            if (_op.OpsCodes.Contains("5-381.02", StringComparison.Ordinal)) // endarterektomie bei Hals Gefässen
            {
                _op.ItemFourth = "ZE.001";
            }
            else if (_op.OpsCodes.Contains("8-852.30", StringComparison.Ordinal)) // Venendruckmessung
            {
                _op.ItemFourth = "ZE.002";
            }
            else if (_op.OpsCodes.Contains("5-380.", StringComparison.Ordinal)) // Lymphabflussverbesserung
            {
                _op.ItemFourth = "ZE.003";
            }
            else if (_op.OpsCodes.Contains("5-378.07", StringComparison.Ordinal)) // mikroskopnahtverschluss
            {
                _op.ItemFourth = "ZE.004";
            }
            else if (_op.OpsCodes.Contains("5-377.8", StringComparison.Ordinal)) // epicardiales mapping
            {
                _op.ItemFourth = "ZE.005";
            }
            else if (_op.OpsCodes.Contains("8-839.3", StringComparison.Ordinal)) // Neurochirurgie taufrisch
            {
                _op.ItemFourth = "ZE.006";
            }
            else if (_op.OpsCodes.Contains("8-839.0", StringComparison.Ordinal)) // Neurochirurgie
            {
                _op.ItemFourth = "ZE.007";
            }
            else if (_op.OpsCodes.Contains("8-839.44", StringComparison.Ordinal)) // visceralchirurgie taufrisch
            {
                _op.ItemFourth = "ZE.008";
            }
            else if (_op.OpsCodes.Contains("8-839.42", StringComparison.Ordinal)) // visceralchirurgie
            {
                _op.ItemFourth = "ZE.009";
            }
            else if (_op.OpsCodes.Contains("5-370.0", StringComparison.Ordinal)) // gefässchirurgie taufrisch
            {
                _op.ItemFourth = "ZE.010";
            }
            else if (_op.OpsCodes.Contains("5-372.4", StringComparison.Ordinal) || _op.OpsCodes.Contains("5-372.5", StringComparison.Ordinal)) // gefässchirurgie kältekardioplegie
            {
                // 5-372.4 and 5-372.5 both give ZE.011; 5-370.0 is checked before them and 5-370.1
                // after.
                _op.ItemFourth = "ZE.011";
            }
            else if (_op.OpsCodes.Contains("5-372.3", StringComparison.Ordinal)) // gefässchirurgie warmkardioplegie
            {
                _op.ItemFourth = "ZE.012";
            }
            else if (_op.OpsCodes.Contains("5-370.1", StringComparison.Ordinal)) // gefässchirurgie
            {
                _op.ItemFourth = "ZE.013";
            }
            else if (_op.OpsCodes.Contains("8-144.0", StringComparison.Ordinal)) // augenchirurgie
            {
                _op.ItemFourth = "ZE.014";
            }
            else if (_op.OpsCodes.Contains("5-344.2", StringComparison.Ordinal) || _op.OpsCodes.Contains("5-344.11", StringComparison.Ordinal) || _op.OpsCodes.Contains("5-344.12", StringComparison.Ordinal)) // Thymektomie
            {
                _op.ItemFourth = "ZE.015";
            }
            else if (_op.OpsCodes.Contains("5-340.0", StringComparison.Ordinal) || _op.OpsCodes.Contains("5-340.0", StringComparison.Ordinal) || _op.OpsCodes.Contains("5-349.1", StringComparison.Ordinal)) // verschluexe thoraxchir
            {
                _op.ItemFourth = "ZE.016";
            }
            else if (_op.OpsCodes.Contains("5-546.3", StringComparison.Ordinal) && // Zwerchfell schrittmacher
                (_op.OpsCodes.Contains("5-896.1b", StringComparison.Ordinal) || _op.OpsCodes.Contains("5-896.2b", StringComparison.Ordinal) ||
                    _op.OpsCodes.Contains("5-986.2x", StringComparison.Ordinal) || _op.OpsCodes.Contains("5-896.xb", StringComparison.Ordinal)))
            {
                // Checked before L-Pneu, which also lists 5-546.3: ZE.019 needs one of the listed
                // 5-896 or 5-986 codes besides it; without one, 5-546.3 gives ZE.017.
                _op.ItemFourth = "ZE.019";
            }
            else if (_op.OpsCodes.Contains("5-343.3", StringComparison.Ordinal) || _op.OpsCodes.Contains("5-343.6", StringComparison.Ordinal) || _op.OpsCodes.Contains("5-546.3", StringComparison.Ordinal)) // L-Pneu
            {
                _op.ItemFourth = "ZE.017";
            }
            else if (_op.OpsCodes.Contains("1-632.0", StringComparison.Ordinal)) // Biopsie
            {
                _op.ItemFourth = "ZE.018";
            }
            else if (_op.OpsCodes.Contains("5-431.20", StringComparison.Ordinal)) // Endoskopie/Magensonde
            {
                // Both 1-632.0 above and 5-431.20 here give ZE.018.
                _op.ItemFourth = "ZE.018";
            }
        }

        /// <summary>
        /// Gives "999" for code 999, which Classify later removes. An operation whose other codes
        /// were matched by an earlier step keeps that item and is not removed.
        /// </summary>
        private bool SetOpItemTo999()
        {
            bool returnValue = false;

            if (_op.IsHerz("999"))
            {
                _op.ItemMain = "999";
            }

            if (_op.ItemMain.Length > 0)
            {
                returnValue = true;
            }
            return returnValue;
        }
    } //end class Classifier
}
