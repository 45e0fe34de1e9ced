/*
 * Writes a controller configuration held in a ControllerConfig into the XDoc XML tree under one
 * MODULO root, building the tree again from nothing on each call. editFromCPclass first lays down
 * a fixed skeleton of empty section elements. It then fills them in a set order: both DALI
 * outputs, projectors and their colours, sensors, ambiances and their lists, dynamics, conditions,
 * calendars, user-run selections and screen lines. Names and the test for whether an item exists
 * come from cp.data_sen, while settings come from cp.data and cp.data_se. An item whose name fails
 * isvalidname is left out entirely, so NB numbering can have gaps. Counted attribute names are
 * assembled in the shared strbuilder after each strbuilderinit call.
 */
using FenvoVik;
using System;
using System.Xml.Linq;
using System.Linq;
using Plant;
namespace SelroVik
{
    public partial class XML
    {
        /// <summary>
        /// Replaces whatever XDoc held with a fresh export of cp. The clear and the skeleton built
        /// just below must come first, because every later section is reached by walking MODULO and
        /// its fixed child names. Renaming a container in the skeleton therefore needs the same
        /// change at each lookup of it. cp is read from three parts: data_sen for names, data for
        /// most settings, and data_se for DALI scene values, calendars and the user-run tables.
        /// </summary>
        public void editFromCPclass(ref ControllerConfig cp)
        {
            // i and j are reused as loop counters by every section. In the user-run part, 8*i+j
            // forms an item index.
            Int32 i;
            Int32 j;
            // m is reused twice: first as the last step index returned for a day calendar, then as
            // the custom-year counter.
            Int32 m;
            Int32 projtypenb;
            // Despite its name, this holds each masked bit field of a condition base in turn:
            // capt1 and capt2 top bits, then the opnum high and low nibbles.
            Int32 validcondbase;
            Boolean bval;
            // fb is a shared flag with two meanings. In conditions it marks a base with no second
            // test. In the year calendars it marks a month that has something to write.
            Boolean fb;

            XElement el;
            XElement eln;
            XElement elsteps;
            // valu16 first holds a ballast's group value, then serves as the 0 to 8 calibration
            // counter.
            UInt16 valu16;
            XElement e;

            /* clear document */
            XDoc.RemoveNodes();


            /* create document root */
            XDoc.Add(new XElement("MODULO",
                new XElement("XMLVERSION", xmlversion),

                new XElement("DALI",
                    new XElement("OUT1",
                        new XElement("ADRS", ""),
                        new XElement("GROUPS", ""),
                        new XElement("TYPES", ""),
                        new XElement("DALICAPTS", ""),
                        new XElement("SCENES", "")),
                    new XElement("OUT2",
                        new XElement("ADRS", ""),
                        new XElement("GROUPS", ""),
                        new XElement("TYPES", ""),
                        new XElement("SCENES", ""))),


                new XElement("PROJS", ""),
                new XElement("PROJCOLORS", ""),
                new XElement("CAPTS", ""),
                new XElement("AMBS", ""),
                new XElement("AMBLISTS", ""),
                new XElement("AMBCWS", ""),
                new XElement("DYNS", ""),
                new XElement("CONDS", ""),
                new XElement("CONDLISTS", ""),
                new XElement("CALS",
                                new XElement("DAYS", ""),
                                new XElement("WEEKS", ""),
                                new XElement("MONTHS", ""),
                                new XElement("YEARS", "")),
                new XElement("USERRUN",
                        new XElement("RUN", ""),
                        new XElement("CAL", "")),
                new XElement("SCREEN", "")));

            // OUT1/ADRS gets one ADR for every address index, named or not. Unlike almost every
            // other list in the export, its NB starts at 0, so address 0 is written as NB 0.
            el = XDoc.Element("MODULO").Element("DALI").Element("OUT1").Element("ADRS");
            for (i = 0; i < ControllerConfig.CPDALI_BAL_NB; i++)
            {
                el.Add(new XElement("ADR",
                    new XAttribute("NB", i)));
                // The element just added is found again by its NB. Because each loop pass uses a
                // new NB, this always returns that same element. Each search scans the whole
                // container, though, so the cost grows with the square of the item count.
                eln = el.Descendants("ADR").FirstOrDefault(q => (int)q.Attribute("NB") == i);

                valu16 = cp.data.CPdalibal.getgrval(i);

                // A group value of 0 produces no GROUP attribute, so an ADR with only NB stands
                // for group value 0. For example, getgrval returning 3 gives GROUP="3".
                if (valu16 != 0)
                {
                    eln.Add(new XAttribute("GROUP", valu16));
                }

            }

            el = XDoc.Element("MODULO").Element("DALI").Element("OUT1").Element("GROUPS");
            // Groups are numbered from 1, so index 0 becomes NB 1. NAME comes from
            // data_sen.dali_gr, while TYPE, NOK and AFFECT come from the entry with the same index
            // in CPdaligrtp.gr.
            for (i = 0; i < ControllerConfig.CPDALI_GR_NB; i++)
            {
                if (cp.data_sen.dali_gr[i].isvalidname())
                {
                    el.Add(new XElement("GROUP",
                        new XAttribute("NB", (i + 1)),
                        new XAttribute("NAME", cp.data_sen.dali_gr[i].getNamestr()),
                        new XAttribute("TYPE", cp.data.CPdaligrtp.gr[i].type),
                        new XAttribute("NOK", cp.data.CPdaligrtp.gr[i].defaultvalue),
                        new XAttribute("AFFECT", cp.data.CPdaligrtp.gr[i].projchaffect)));
                }
            }

            el = XDoc.Element("MODULO").Element("DALI").Element("OUT1").Element("TYPES");
            // Only types with a valid name are written, each with MIN, MAX, FORMAT and nine
            // calibration attributes.
            for (i = 0; i < ControllerConfig.CPDALI_TYPE_NB; i++)
            {
                if (cp.data_sen.dali_grtype[i].isvalidname())
                {
                    el.Add(new XElement("TYPE",
                        new XAttribute("NB", (i + 1)),
                        new XAttribute("NAME", cp.data_sen.dali_grtype[i].getNamestr())));

                    eln = el.Descendants("TYPE").FirstOrDefault(q => (int)q.Attribute("NB") == i + 1);

                    eln.Add(new XAttribute("MIN", cp.data.CPdaligrtp.type[i].valmin));
                    eln.Add(new XAttribute("MAX", cp.data.CPdaligrtp.type[i].valmax));
                    eln.Add(new XAttribute("FORMAT", cp.data.CPdaligrtp.type[i].format));

                    // The calibration counter runs 0 to 8, so names go CAL_0 to CAL_8 and read
                    // calibration[0] to calibration[8]. Attribute names must differ within one
                    // element, since LINQ to XML throws when an attribute name is added twice.
                    for (valu16 = 0; valu16 < 9; valu16++)
                    {
                        // With valu16 = 3 the name built here is CAL_3. The value comes from
                        // calibration[3] of the same type entry.
                        strbuilderinit();
                        strbuilder.Append("CAL_");
                        strbuilder.Append(valu16.ToString());
                        eln.Add(new XAttribute(strbuilder.ToString(), cp.data.CPdaligrtp.type[i].calibration[valu16]));
                    }
                }
            }

            el = XDoc.Element("MODULO").Element("DALI").Element("OUT1").Element("SCENES");
            // A named scene gets one attribute per ballast address, _0 up to _(CPDALI_BAL_NB-1).
            // Each holds value[k] of data_se.daliscene[i]. These are written even when they are
            // zero, so every scene element carries the full address range.
            for (i = 0; i < ControllerConfig.CPDALISCENE_NB; i++)
            {
                if (cp.data_sen.daliscene[i].isvalidname())
                {
                    el.Add(new XElement("SCENE",
                        new XAttribute("NB", (i + 1)),
                        new XAttribute("NAME", cp.data_sen.daliscene[i].getNamestr())));

                    eln = el.Descendants("SCENE").FirstOrDefault(q => (int)q.Attribute("NB") == i + 1);

                    for (var k = 0; k < ControllerConfig.CPDALI_BAL_NB; k++)
                    {
                        strbuilderinit();
                        strbuilder.Append("_");
                        strbuilder.Append(k.ToString());
                        eln.Add(new XAttribute(strbuilder.ToString(), cp.data_se.daliscene[i].value[k]));
                    }
                }
            }

            el = XDoc.Element("MODULO").Element("DALI").Element("OUT1").Element("DALICAPTS");
            // A named DALI sensor is written with NB from 1, NAME, ADR, TYPE, and exactly four
            // parameters PARAM_0 to PARAM_3 read from param[0] to param[3].
            for (i = 0; i < ControllerConfig.CPDALI_CAPT_NB; i++)
            {
                if (cp.data_sen.dalicapt[i].isvalidname())
                {
                    el.Add(new XElement("DALICAPT",
                        new XAttribute("NB", (i + 1)),
                        new XAttribute("NAME", cp.data_sen.dalicapt[i].getNamestr())));

                    eln = el.Descendants("DALICAPT").FirstOrDefault(q => (int)q.Attribute("NB") == i + 1);

                    eln.Add(new XAttribute("ADR", cp.data.CPdalicaptarray.cpdalicapt[i].adr));
                    eln.Add(new XAttribute("TYPE", cp.data.CPdalicaptarray.cpdalicapt[i].type));
                    eln.Add(new XAttribute("PARAM_0", cp.data.CPdalicaptarray.cpdalicapt[i].param[0]));
                    eln.Add(new XAttribute("PARAM_1", cp.data.CPdalicaptarray.cpdalicapt[i].param[1]));
                    eln.Add(new XAttribute("PARAM_2", cp.data.CPdalicaptarray.cpdalicapt[i].param[2]));
                    eln.Add(new XAttribute("PARAM_3", cp.data.CPdalicaptarray.cpdalicapt[i].param[3]));
                }
            }


            // The OUT2 address list follows the OUT1 pattern, with NB from 0 and groups read from
            // CPdalibal2. Each ADR here also gets scene children, so OUT2 scene values are
            // exported twice: per address here, and per scene under OUT2/SCENES.
            el = XDoc.Element("MODULO").Element("DALI").Element("OUT2").Element("ADRS");
            for (i = 0; i < ControllerConfig.CPDALI_BAL_NB; i++)
            {
                el.Add(new XElement("ADR",
                    new XAttribute("NB", i)));
                eln = el.Descendants("ADR").FirstOrDefault(q => (int)q.Attribute("NB") == i);

                valu16 = cp.data.CPdalibal2.getgrval(i);

                if (valu16 != 0)
                {
                    eln.Add(new XAttribute("GROUP", valu16));
                }

                // The scene test and the scene numbering use data_sen.daliscene, the same names as
                // OUT1. Value comes from daliscene2 indexed by this address. For example, address
                // 4 and scene index 2 give SCENE NB 3 with daliscene2[2].value[4].
                for (j = 0; j < ControllerConfig.CPDALISCENE_NB; j++)
                {
                    if (cp.data_sen.daliscene[j].isvalidname())
                    {
                        eln.Add(new XElement("SCENE", new XAttribute("NB", (j + 1)),
                                                        new XAttribute("Value", cp.data_se.daliscene2[j].value[i])));
                    }
                }
            }

            el = XDoc.Element("MODULO").Element("DALI").Element("OUT2").Element("GROUPS");
            // Same layout as the OUT1 groups, but names come from dali_gr2 and settings from
            // CPdaligrtp2.gr.
            for (i = 0; i < ControllerConfig.CPDALI_GR_NB; i++)
            {
                if (cp.data_sen.dali_gr2[i].isvalidname())
                {
                    el.Add(new XElement("GROUP",
                        new XAttribute("NB", (i + 1)),
                        new XAttribute("NAME", cp.data_sen.dali_gr2[i].getNamestr()),
                        new XAttribute("TYPE", cp.data.CPdaligrtp2.gr[i].type),
                        new XAttribute("NOK", cp.data.CPdaligrtp2.gr[i].defaultvalue),
                        new XAttribute("AFFECT", cp.data.CPdaligrtp2.gr[i].projchaffect)));
                }
            }

            el = XDoc.Element("MODULO").Element("DALI").Element("OUT2").Element("TYPES");
            // Same as the OUT1 types, including CAL_0 to CAL_8, but names come from dali_grtype2
            // and settings from CPdaligrtp2.type.
            for (i = 0; i < ControllerConfig.CPDALI_TYPE_NB; i++)
            {
                if (cp.data_sen.dali_grtype2[i].isvalidname())
                {
                    el.Add(new XElement("TYPE",
                        new XAttribute("NB", (i + 1)),
                        new XAttribute("NAME", cp.data_sen.dali_grtype2[i].getNamestr())));

                    eln = el.Descendants("TYPE").FirstOrDefault(q => (int)q.Attribute("NB") == i + 1);

                    eln.Add(new XAttribute("MIN", cp.data.CPdaligrtp2.type[i].valmin));
                    eln.Add(new XAttribute("MAX", cp.data.CPdaligrtp2.type[i].valmax));
                    eln.Add(new XAttribute("FORMAT", cp.data.CPdaligrtp2.type[i].format));

                    for (valu16 = 0; valu16 < 9; valu16++)
                    {
                        strbuilderinit();
                        strbuilder.Append("CAL_");
                        strbuilder.Append(valu16.ToString());
                        eln.Add(new XAttribute(strbuilder.ToString(), cp.data.CPdaligrtp2.type[i].calibration[valu16]));
                    }
                }
            }

            el = XDoc.Element("MODULO").Element("DALI").Element("OUT2").Element("SCENES");
            // OUT2 scenes are gated and named by the OUT1 scene names in data_sen.daliscene, but
            // their per-address attributes come from daliscene2. A scene named for OUT1 therefore
            // always appears under both outputs with the same NB.
            for (i = 0; i < ControllerConfig.CPDALISCENE_NB; i++)
            {
                if (cp.data_sen.daliscene[i].isvalidname())
                {
                    el.Add(new XElement("SCENE",
                        new XAttribute("NB", (i + 1)),
                        new XAttribute("NAME", cp.data_sen.daliscene[i].getNamestr())));

                    eln = el.Descendants("SCENE").FirstOrDefault(q => (int)q.Attribute("NB") == i + 1);

                    for (var k = 0; k < ControllerConfig.CPDALI_BAL_NB; k++)
                    {
                        strbuilderinit();
                        strbuilder.Append("_");
                        strbuilder.Append(k.ToString());
                        eln.Add(new XAttribute(strbuilder.ToString(), cp.data_se.daliscene2[i].value[k]));
                    }
                }
            }


            //-------------------------------------------------------------------------------------------
            //save projections parameters from eeprom to ram config
            //-------------------------------------------------------------------------------------------

            el = XDoc.Element("MODULO").Element("PROJS");
            // PROJ and PROJTYPE elements share the PROJS container. Each lookup filters by element
            // name, so a projector and a projector type with equal NB do not find each other. TYPE
            // holds the projector's type entry from CPprojset.projtype.
            for (i = 0; i < ControllerConfig.CPPROJ_NB; i++)
            {
                if (cp.data_sen.proj[i].isvalidname())
                {
                    el.Add(new XElement("PROJ", new XAttribute("NB", i + 1)));
                    eln = el.Descendants("PROJ").FirstOrDefault(q => (int)q.Attribute("NB") == i + 1);
                    eln.Add(new XAttribute("NAME", cp.data_sen.proj[i].getNamestr()));
                    eln.Add(new XAttribute("TYPE", cp.data.CPprojset.projtype[i]));
                }
            }

            // Projector types are bounded by the constant CPPROJ_TYPE_NBMAX. CHANNELS is taken
            // from projtypechannelsnb at the same index.
            for (i = 0; i < ControllerConfig.CPPROJ_TYPE_NBMAX; i++)
            {
                if (cp.data_sen.projtype[i].isvalidname())
                {
                    el.Add(new XElement("PROJTYPE", new XAttribute("NB", i + 1)));
                    eln = el.Descendants("PROJTYPE").FirstOrDefault(q => (int)q.Attribute("NB") == i + 1);
                    eln.Add(new XAttribute("NAME", cp.data_sen.projtype[i].getNamestr()));
                    eln.Add(new XAttribute("CHANNELS", cp.data.CPprojset.projtypechannelsnb[i]));
                }
            }

            //-------------------------------------------------------------------------------------------
            //save projcolor parameters from eeprom to ram config
            //-------------------------------------------------------------------------------------------

            el = XDoc.Element("MODULO").Element("PROJCOLORS");
            // Both colour loops take their bounds from the live counts in CPinfodata rather than
            // from constants, so only the types and colours counted there are visited.
            for (projtypenb=0;projtypenb < cp.data.CPinfodata.projtype.nb; projtypenb++)
            {
                for (i = 0; i < cp.data.CPinfodata.projcolor16.nb; i++)
                {
                    // Colours are written in blocks of 128 for each projector type. This NB is
                    // counted from 0 and not shifted by one. For example, type 2, colour 5 gives
                    // NB 261. The tables hold the colours of each type right after the previous
                    // type's (proj_getindexcolor), and projcolor16.nb is no more than 128.
                    int src = projtypenb * cp.data.CPinfodata.projcolor16.nb + i;
                    // Validity and values use the packed index src, while NB uses the fixed block
                    // of 128. The two agree only for type 0, or when projcolor16.nb is exactly
                    // 128. For example, with 100 colours per type, type 1 colour 0 reads src 100
                    // but is written as NB 128.
                    if (cp.data_sen.projcolor[src].isvalidname())
                    {
                        el.Add(new XElement("PROJCOLOR", new XAttribute("NB", 128 * projtypenb + i)));
                        eln = el.Descendants("PROJCOLOR").FirstOrDefault(q => (int)q.Attribute("NB") == 128 * projtypenb + i);
                        eln.Add(new XAttribute("NAME", cp.data_sen.projcolor[src].getNamestr()));
                        // Each colour carries exactly four values, _0 to _3, read from value[0] to
                        // value[3] of the same packed entry.
                        eln.Add(new XAttribute("_0", cp.data.CPprojcolor[src].value[0]));
                        eln.Add(new XAttribute("_1", cp.data.CPprojcolor[src].value[1]));
                        eln.Add(new XAttribute("_2", cp.data.CPprojcolor[src].value[2]));
                        eln.Add(new XAttribute("_3", cp.data.CPprojcolor[src].value[3]));
                    }
                }
            }


            //-------------------------------------------------------------------------------------------
            //save capteurs parameters from eeprom to ram config
            //-------------------------------------------------------------------------------------------

            el = XDoc.Element("MODULO").Element("CAPTS");
            // A named sensor keeps only its ID and MASK from CPcaptarray.cpcapt, with NB counted
            // from 1.
            for (i = 0; i < ControllerConfig.CPCAPT_NB; i++)
            {
                if (cp.data_sen.capt[i].isvalidname())
                {
                    el.Add(new XElement("CAPT", new XAttribute("NB", i + 1)));
                    eln = el.Descendants("CAPT").FirstOrDefault(q => (int)q.Attribute("NB") == i + 1);

                    eln.Add(new XAttribute("NAME", cp.data_sen.capt[i].getNamestr()));
                    eln.Add(new XAttribute("ID", cp.data.CPcaptarray.cpcapt[i].id));
                    eln.Add(new XAttribute("MASK", cp.data.CPcaptarray.cpcapt[i].mask));
                }
            }

            //-------------------------------------------------------------------------------------------
            //save ambiance parameters from eeprom to ram config
            //-------------------------------------------------------------------------------------------
            el = XDoc.Element("MODULO").Element("AMBS");
            // Ambiances are bounded by the live count amb.nb. Besides their own settings, they get
            // one PROJ child for each projector index where isprojvalid returns true. The child
            // holds NB from 1 and VALUE from proj[j].
            for (i = 0; i < cp.data.CPinfodata.amb.nb; i++)
            {
                if (cp.data_sen.amb[i].isvalidname())
                {
                    el.Add(new XElement("AMB", new XAttribute("NB", i + 1)));
                    eln = el.Descendants("AMB").FirstOrDefault(q => (int)q.Attribute("NB") == i + 1);

                    eln.Add(new XAttribute("NAME", cp.data_sen.amb[i].getNamestr()));
                    eln.Add(new XAttribute("PROG", cp.data.CPamb[i].prog));
                    eln.Add(new XAttribute("HYST", cp.data.CPamb[i].hysteresysonoff));
                    eln.Add(new XAttribute("ASVDETECT", cp.data.CPamb[i].pasv_detect));
                    eln.Add(new XAttribute("ASVVALUE", cp.data.CPamb[i].asvvalue));
                    eln.Add(new XAttribute("ASVSENSI", cp.data.CPamb[i].asvsensitivity));

                    // The projector loop runs over all CPPROJ_NB indexes. Projectors that fail
                    // isprojvalid are simply absent, rather than written with a placeholder value.
                    for (j = 0; j < ControllerConfig.CPPROJ_NB; j++)
                    {
                        if (cp.data.CPamb[i].isprojvalid(j))
                        {
                            eln.Add(new XElement("PROJ", new XAttribute("NB", j + 1), new XAttribute("VALUE", cp.data.CPamb[i].proj[j])));
                        }
                    }
                }
            }
            //-------------------------------------------------------------------------------------------
            //save ambiance lists parameters from eeprom to ram config
            //-------------------------------------------------------------------------------------------
            el = XDoc.Element("MODULO").Element("AMBLISTS");
            // Lists are bounded by amblist4.nb. Only non-zero entries of amb[] become AMB_n
            // attributes, with n from 1. For example, amb = {4, 0, 7} gives AMB_1=4 and AMB_3=7,
            // and a missing AMB_n stands for 0.
            for (i = 0; i < cp.data.CPinfodata.amblist4.nb; i++)
            {
                if (cp.data_sen.amblist[i].isvalidname())
                {
                    el.Add(new XElement("AMBLIST",
                        new XAttribute("NB", i + 1)));
                    eln = el.Descendants("AMBLIST").FirstOrDefault(q => (int)q.Attribute("NB") == i + 1);

                    eln.Add(new XAttribute("NAME", cp.data_sen.amblist[i].getNamestr()));
                    for (j = 0; j < ControllerConfig.CP_SCNAMBLIST_MAXAMBLIST; j++)
                    {
                        if (cp.data.CPamblist[i].amb[j] != 0)
                        {
                            strbuilderinit();
                            strbuilder.Append("AMB_");
                            strbuilder.Append((j + 1).ToString());
                            eln.Add(new XAttribute(strbuilder.ToString(), cp.data.CPamblist[i].amb[j]));
                        }
                    }
                }
            }
            //-------------------------------------------------------------------------------------------
            //save ambiance cyclicwave parameters from eeprom to ram config
            //-------------------------------------------------------------------------------------------
            el = XDoc.Element("MODULO").Element("AMBCWS");
            // Every named AMBCW entry writes the same fixed set of attributes. WARM and COLD take
            // projvalue[0] and projvalue[1], and the rest map one field to one attribute.
            for (i = 0; i < cp.data.CPinfodata.ambcw.nb; i++)
            {
                if (cp.data_sen.ambcw[i].isvalidname())
                {
                    el.Add(new XElement("AMBCW",
                        new XAttribute("NB", i + 1)));
                    eln = el.Descendants("AMBCW").FirstOrDefault(q => (int)q.Attribute("NB") == i + 1);
                    eln.Add(new XAttribute("NAME", cp.data_sen.ambcw[i].getNamestr()));
                    eln.Add(new XAttribute("PROJ", cp.data.CPambcw[i].projnb));
                    eln.Add(new XAttribute("MODE", cp.data.CPambcw[i].mode));
                    eln.Add(new XAttribute("WARM", cp.data.CPambcw[i].projvalue[0]));
                    eln.Add(new XAttribute("COLD", cp.data.CPambcw[i].projvalue[1]));
                    eln.Add(new XAttribute("LUXREF", cp.data.CPambcw[i].Luxref));
                    eln.Add(new XAttribute("CTREF", cp.data.CPambcw[i].CTref));
                    eln.Add(new XAttribute("DETLUX", cp.data.CPambcw[i].detect_Lux));
                    eln.Add(new XAttribute("DETCT", cp.data.CPambcw[i].detect_CT));
                    eln.Add(new XAttribute("DETLUX2", cp.data.CPambcw[i].detect_Lux2));
                    eln.Add(new XAttribute("DETCT2", cp.data.CPambcw[i].detect_CT2));
                    eln.Add(new XAttribute("TIME", cp.data.CPambcw[i].progtime));
                    eln.Add(new XAttribute("SENSITIVITY", cp.data.CPambcw[i].sensitivity));
                }
            }
            //-------------------------------------------------------------------------------------------
            //save dynamic parameters from eeprom to ram config
            //-------------------------------------------------------------------------------------------
            el = XDoc.Element("MODULO").Element("DYNS");
            for (i = 0; i < cp.data.CPinfodata.scndyn.nb; i++)
            {
                if (cp.data_sen.scndyn[i].isvalidname())
                {
                    el.Add(new XElement("DYN", new XAttribute("NB", (i + 1))));
                    eln = el.Descendants("DYN").FirstOrDefault(q => (int)q.Attribute("NB") == i + 1);

                    eln.Add(new XAttribute("NAME", cp.data_sen.scndyn[i].getNamestr()));
                    // PROJS packs the first four bytes of projvalid into one UInt32 with
                    // BitConverter, which follows the machine's byte order. On a little-endian
                    // machine, bytes {1, 0, 0, 0} give 1. The array must hold at least four bytes,
                    // or the call throws.
                    eln.Add(new XAttribute("PROJS", BitConverter.ToUInt32(cp.data.CPscndyn[i].projvalid, 0)));
                    eln.Add(new XElement("STEPS", ""));
                    elsteps = eln.Element("STEPS");
                    // Steps are attributes on a STEPS child, named _1 upward. A cmd of 0 is
                    // skipped, so a missing _n stands for a zero command. For example, cmd = {5,
                    // 0, 9} gives _1=5 and _3=9.
                    for (j = 0; j < ControllerConfig.CPSCNDYN_STEPNB; j++)
                    {
                        if (cp.data.CPscndyn[i].cmd[j] != 0)
                        {
                            strbuilderinit();
                            strbuilder.Append("_");
                            strbuilder.Append((j + 1).ToString());
                            elsteps.Add(new XAttribute(strbuilder.ToString(), cp.data.CPscndyn[i].cmd[j]));
                        }
                    }
                }
            }

            //-------------------------------------------------------------------------------------------
            //save conditions parameters from eeprom to ram config
            //-------------------------------------------------------------------------------------------
            el = XDoc.Element("MODULO").Element("CONDS");
            // Each named condition writes TFORCE and PROJS, packed the same way as for DYN. It
            // then writes one CBASE child for each base whose first sensor byte marks it as used.
            for (i = 0; i < cp.data.CPinfodata.cond.nb; i++)
            {
                if (cp.data_sen.cond[i].isvalidname())
                {
                    el.Add(new XElement("COND",
                        new XAttribute("NB", i + 1),
                        new XAttribute("NAME", cp.data_sen.cond[i].getNamestr())));

                    eln = el.Descendants("COND").FirstOrDefault(q => (int)q.Attribute("NB") == i + 1);

                    eln.Add(new XAttribute("TFORCE", cp.data.CPcond[i].tforcage));
                    eln.Add(new XAttribute("PROJS", BitConverter.ToUInt32(cp.data.CPcond[i].projvalid, 0)));

                    // fb is cleared once per condition. Each base sets it again below, so a value
                    // left from the previous base never decides anything.
                    fb = false;
                    for (j = 0; j < ControllerConfig.CPCOND_BASENB; j++)
                    {
                        // capt1 is a packed byte: the top two bits (mask 0xC0) select OP1, and the
                        // low six bits (mask 0x3F) give DET1.
                        validcondbase = cp.data.CPcond[i].cbase[j].capt1 & 0xC0;

                        // Bases whose top bits are 0x00 or 0xC0 are skipped entirely, so CBASE NB
                        // values can have gaps. For example, capt1 = 0x45 gives OP1 NEW and DET1
                        // 5, and capt1 = 0x85 gives OP1 ET and DET1 5.
                        if ((validcondbase == 0x00) || (validcondbase == 0xC0)) continue;
                        if (validcondbase == 0x40)
                        {
                            eln.Add(new XElement("CBASE", new XAttribute("NB", (j + 1))));
                            e = eln.Descendants("CBASE").FirstOrDefault(q => (int)q.Attribute("NB") == (j + 1));
                            e.Add(new XAttribute("OP1", "NEW"));
                        }
                        else if (validcondbase == 0x80)
                        {
                            eln.Add(new XElement("CBASE", new XAttribute("NB", (j + 1))));
                            e = eln.Descendants("CBASE").FirstOrDefault(q => (int)q.Attribute("NB") == (j + 1));
                            e.Add(new XAttribute("OP1", "ET"));
                        }
                        // Only top-bit values 0x40 and 0x80 get past the skip above, and both
                        // branches have just added this CBASE. The lookup therefore always finds
                        // it.
                        e = eln.Descendants("CBASE").FirstOrDefault(q => (int)q.Attribute("NB") == (j + 1));
                        e.Add(new XAttribute("DET1", cp.data.CPcond[i].cbase[j].capt1 & 0x3F));

                        // The high nibble of opnum is the first operator, and the low nibble is
                        // the second. For example, opnum = 0x23 gives OPNUM1 SUP here, and the low
                        // nibble 3 is matched for OPNUM2 below. A high nibble of 0x60 or more
                        // matches no branch: OPNUM1 is left out while CONSIGNE1 is still written.
                        validcondbase = cp.data.CPcond[i].cbase[j].opnum & 0xF0;

                        if (validcondbase == 0x00)
                        {
                            e.Add(new XAttribute("OPNUM1", "EQ"));
                        }
                        else if (validcondbase == 0x10)
                        {
                            e.Add(new XAttribute("OPNUM1", "DIF"));
                        }
                        else if (validcondbase == 0x20)
                        {
                            e.Add(new XAttribute("OPNUM1", "SUP"));
                        }
                        else if (validcondbase == 0x30)
                        {
                            e.Add(new XAttribute("OPNUM1", "INF"));
                        }
                        else if (validcondbase == 0x40)
                        {
                            e.Add(new XAttribute("OPNUM1", "SUPEQ"));
                        }
                        else if (validcondbase == 0x50)
                        {
                            e.Add(new XAttribute("OPNUM1", "INFEQ"));
                        }
                        e.Add(new XAttribute("CONSIGNE1", cp.data.CPcond[i].cbase[j].consigne1));

                        e = eln.Descendants("CBASE").FirstOrDefault(q => (int)q.Attribute("NB") == (j + 1));
                        // The top two bits of capt2 decide whether a second test exists. 0x40 adds
                        // OP2 OU and 0x80 adds OP2 ET. 0x00 and 0xC0 set fb, so DET2, OPNUM2 and
                        // CONSIGNE2 are left out for that base.
                        validcondbase = cp.data.CPcond[i].cbase[j].capt2 & 0xC0;

                        if ((validcondbase == 0x00) || (validcondbase == 0xC0)) fb = true;
                        if (validcondbase == 0x40)
                        {
                            e.Add(new XAttribute("OP2", "OU"));
                            fb = false;
                        }
                        else if (validcondbase == 0x80)
                        {
                            e.Add(new XAttribute("OP2", "ET"));
                            fb = false;
                        }
                        if (fb == false)
                        {
                            e.Add(new XAttribute("DET2", cp.data.CPcond[i].cbase[j].capt2 & 0x3F));
                            // The low nibble is compared with the ControllerConfig operator
                            // constants. A nibble that matches none of them leaves OPNUM2 out, but
                            // CONSIGNE2 is still written.
                            validcondbase = cp.data.CPcond[i].cbase[j].opnum & 0x0F;

                            if (validcondbase == ControllerConfig.CPCOND_OPEQUAL)
                            {
                                e.Add(new XAttribute("OPNUM2", "EQ"));
                            }
                            else if (validcondbase == ControllerConfig.CPCOND_OPDIFF)
                            {
                                e.Add(new XAttribute("OPNUM2", "DIF"));
                            }
                            else if (validcondbase == ControllerConfig.CPCOND_OPSUP)
                            {
                                e.Add(new XAttribute("OPNUM2", "SUP"));
                            }
                            else if (validcondbase == ControllerConfig.CPCOND_OPINF)
                            {
                                e.Add(new XAttribute("OPNUM2", "INF"));
                            }
                            else if (validcondbase == ControllerConfig.CPCOND_OPSUPEQ)
                            {
                                e.Add(new XAttribute("OPNUM2", "SUPEQ"));
                            }
                            else if (validcondbase == ControllerConfig.CPCOND_OPINFEQ)
                            {
                                e.Add(new XAttribute("OPNUM2", "INFEQ"));
                            }
                            e.Add(new XAttribute("CONSIGNE2", cp.data.CPcond[i].cbase[j].consigne2));
                        }
                        // These four attributes are written for every exported base, whether or
                        // not it has a second test.
                        e.Add(new XAttribute("MODIF", cp.data.CPcond[i].cbase[j].modif));
                        e.Add(new XAttribute("TFILTRE", cp.data.CPcond[i].cbase[j].tfiltrage));
                        e.Add(new XAttribute("RUNTYPE", cp.data.CPcond[i].cbase[j].run.type));
                        e.Add(new XAttribute("RUNNB", cp.data.CPcond[i].cbase[j].run.nb));
                    }
                }
            }

            //-------------------------------------------------------------------------------------------
            //save conditions lists parameters from eeprom to ram config
            //-------------------------------------------------------------------------------------------
            el = XDoc.Element("MODULO").Element("CONDLISTS");
            // Condition lists are bounded by condlist4.nb, but each has a fixed 16 slots. Only
            // non-zero cond entries become COND_n, with n from 1, so a missing COND_n stands for
            // 0.
            for (i = 0; i < cp.data.CPinfodata.condlist4.nb; i++)
            {
                if (cp.data_sen.condlist[i].isvalidname())
                {
                    el.Add(new XElement("CONDLIST",
                        new XAttribute("NB", i + 1)));
                    eln = el.Descendants("CONDLIST").FirstOrDefault(q => (int)q.Attribute("NB") == i + 1);

                    eln.Add(new XAttribute("NAME", cp.data_sen.condlist[i].getNamestr()));
                    for (j = 0; j < 16; j++)
                    {
                        if (cp.data.CPcondlist[i].cond[j] != 0)
                        {
                            strbuilderinit();
                            strbuilder.Append("COND_");
                            strbuilder.Append((j + 1).ToString());
                            eln.Add(new XAttribute(strbuilder.ToString(), cp.data.CPcondlist[i].cond[j]));
                        }
                    }
                }
            }

            //-------------------------------------------------------------------------------------------
            //save day parameters from eeprom to ram config
            //-------------------------------------------------------------------------------------------
            el = XDoc.Element("MODULO").Element("CALS").Element("DAYS");
            // Day calendars are bounded by calday.nb. Each named day gets one STEP child per used
            // step, numbered from 1.
            for (i = 0; i < cp.data.CPinfodata.calday.nb; i++)
            {
                if (cp.data_sen.calday[i].isvalidname())
                {
                    el.Add(new XElement("DAY",
                        new XAttribute("NB", i + 1),
                        new XAttribute("NAME", cp.data_sen.calday[i].getNamestr())));

                    eln = el.Descendants("DAY").FirstOrDefault(q => (int)q.Attribute("NB") == i + 1);

                    // m is computed once, and the loop includes it. A cal_stepmax result of 3
                    // writes four STEPs, NB 1 to 4, from def[0] to def[3]. A negative result
                    // writes no steps.
                    for (m = DayCalendar.cal_stepmax(ref cp.data_se.calday[i]), j = 0; j <= m; j++)
                    {
                        // Each STEP carries the hour and minute from def[j], plus the run type and
                        // run number to start at that time.
                        eln.Add(new XElement("STEP", new XAttribute("NB", j + 1), new XAttribute("HOUR", cp.data_se.calday[i].def[j].h),
                            new XAttribute("MIN", cp.data_se.calday[i].def[j].min),
                            new XAttribute("RUNTYPE", cp.data_se.calday[i].def[j].run.type),
                            new XAttribute("RUNNB", cp.data_se.calday[i].def[j].run.nb)));
                    }
                }
            }

            //-------------------------------------------------------------------------------------------
            //save week parameters from eeprom to ram config
            //-------------------------------------------------------------------------------------------
            el = XDoc.Element("MODULO").Element("CALS").Element("WEEKS");
            // Week calendars are bounded by calweek.nb. Each named week is written with NB and
            // NAME before its day attributes.
            for (i = 0; i < cp.data.CPinfodata.calweek.nb; i++)
            {
                if (cp.data_sen.calweek[i].isvalidname())
                {
                    el.Add(new XElement("WEEK",
                        new XAttribute("NB", i + 1),
                        new XAttribute("NAME", cp.data_sen.calweek[i].getNamestr())));

                    eln = el.Descendants("WEEK").FirstOrDefault(q => (int)q.Attribute("NB") == i + 1);

                    // Each week always writes exactly seven attributes, _1 to _7, read from day[0]
                    // to day[6]. Zero values are included.
                    for (j = 0; j < 7; j++)
                    {
                        strbuilderinit();
                        strbuilder.Append("_");
                        strbuilder.Append((j + 1).ToString());

                        eln.Add(new XAttribute(strbuilder.ToString(), cp.data_se.calweek[i].day[j]));
                    }
                }
            }

            //-------------------------------------------------------------------------------------------
            //save month parameters from eeprom to ram config
            //-------------------------------------------------------------------------------------------
            el = XDoc.Element("MODULO").Element("CALS").Element("MONTHS");
            // Month calendars are bounded by calmonth.nb. Each named month is written with NB and
            // NAME before its day attributes.
            for (i = 0; i < cp.data.CPinfodata.calmonth.nb; i++)
            {
                if (cp.data_sen.calmonth[i].isvalidname())
                {
                    el.Add(new XElement("MONTH",
                        new XAttribute("NB", i + 1),
                        new XAttribute("NAME", cp.data_sen.calmonth[i].getNamestr())));

                    eln = el.Descendants("MONTH").FirstOrDefault(q => (int)q.Attribute("NB") == i + 1);

                    // Each month always writes 28 attributes, _1 to _28, read from dayinmonth[0]
                    // to dayinmonth[27], zero or not.
                    for (j = 0; j < 28; j++)
                    {
                        strbuilderinit();
                        strbuilder.Append("_");
                        strbuilder.Append((j + 1).ToString());

                        eln.Add(new XAttribute(strbuilder.ToString(), cp.data_se.calmonth[i].dayinmonth[j]));
                    }
                }
            }
            //-------------------------------------------------------------------------------------------
            //save year parameters from eeprom to ram config
            //-------------------------------------------------------------------------------------------
            if (cp.data_se.userrun.valcalyear[0] != 0)
            {
                // This whole block runs only when userrun.valcalyear[0] is non-zero. Otherwise
                // YEARS stays empty, including the custom years. The same test sets the CALYEAR
                // flag on RUN further down.
                el = XDoc.Element("MODULO").Element("CALS").Element("YEARS");
                // Year 0 is written as NB 0 and is the base the custom years are compared against.
                // Its months are NB 1 to 12 and its day slots D1 to D32, both counted from 1.
                el.Add(new XElement("YEAR", new XAttribute("NB", 0)));
                eln = el.Descendants("YEAR").FirstOrDefault(q => (Int32)q.Attribute("NB") == 0);
                for (i = 1; i <= 12; i++)
                {
                    fb = false;
                    for (j = 1; j <= 32; j++)
                    {
                        // A month of year 0 is written only if at least one of its 32 slots is not
                        // 128. The scan stops at the first such slot, since one is enough to
                        // decide.
                        if (cp.data_se.calyear[0].monthday[i - 1, j - 1] != 128) { fb = true; break; }
                    }
                    if (fb)
                    {
                        eln.Add(new XElement("YEARMONTH", new XAttribute("NB", i)));
                        e = eln.Descendants("YEARMONTH").FirstOrDefault(q => (Int32)q.Attribute("NB") == i);
                        for (j = 1; j <= 32; j++)
                        {
                            // Only slots other than 128 become Dn attributes. For example, if only
                            // monthday[0, 4] is set, YEARMONTH NB 1 gets D5 alone.
                            if (cp.data_se.calyear[0].monthday[i - 1, j - 1] != 128)
                            {
                                strbuilderinit();
                                strbuilder.Append("D");
                                strbuilder.Append(j.ToString());
                                e.Add(new XAttribute(strbuilder.ToString(), cp.data_se.calyear[0].monthday[i - 1, j - 1]));
                            }
                        }
                    }
                }

                //custom part
                for (m = 1; m < cp.data.CPinfodata.calyear.nb; m++)
                {
                    // Custom years 1 to calyear.nb-1 are stored as differences from year 0. A YEAR
                    // element is added even when nothing differs, so an identical custom year
                    // appears as an empty YEAR.
                    el.Add(new XElement("YEAR", new XAttribute("NB", m)));
                    eln = el.Descendants("YEAR").FirstOrDefault(q => (Int32)q.Attribute("NB") == m);
                    for (i = 1; i <= 12; i++)
                    {
                        fb = false;
                        for (j = 1; j <= 32; j++)
                        {
                            // A month is written only if some slot differs from the same slot of
                            // year 0. Unlike year 0, a slot set to 128 is written here whenever it
                            // differs.
                            if (cp.data_se.calyear[m].monthday[i - 1, j - 1] != cp.data_se.calyear[0].monthday[i - 1, j - 1])
                            { fb = true; break; }
                        }
                        if (fb)
                        {
                            eln.Add(new XElement("YEARMONTH", new XAttribute("NB", i)));
                            e = eln.Descendants("YEARMONTH").FirstOrDefault(q => (Int32)q.Attribute("NB") == i);
                            for (j = 1; j <= 32; j++)
                            {
                                // Only differing slots become Dn. For example, if only
                                // calyear[2].monthday[1, 13] differs, YEAR NB 2 holds YEARMONTH NB
                                // 2 with D14 alone, and every other slot is the same as year 0.
                                if (cp.data_se.calyear[m].monthday[i - 1, j - 1] != cp.data_se.calyear[0].monthday[i - 1, j - 1])
                                {
                                    strbuilderinit();
                                    strbuilder.Append("D");
                                    strbuilder.Append(j.ToString());
                                    e.Add(new XAttribute(strbuilder.ToString(), cp.data_se.calyear[m].monthday[i - 1, j - 1]));
                                }
                            }
                        }
                    }
                }
            }

            //-------------------------------------------------------------------------------------------
            //save userruns from eeprom to ram config
            //-------------------------------------------------------------------------------------------
            //creating containers
            XDoc.Element("MODULO").Element("USERRUN").Element("RUN").Add(new XElement("AMBS"));
            // Every user-run category gets a matching pair of containers, one under RUN and one
            // under CAL.
            XDoc.Element("MODULO").Element("USERRUN").Element("CAL").Add(new XElement("AMBS"));
            // el gathers RUN values and e gathers CAL values. Throughout this part, row 0 of each
            // two-row userrun table goes to RUN and row 1 goes to CAL.
            el = XDoc.Element("MODULO").Element("USERRUN").Element("RUN").Element("AMBS");
            e = XDoc.Element("MODULO").Element("USERRUN").Element("CAL").Element("AMBS");
            // Ambiances are handled in groups of eight, where group i covers items 8*i to 8*i+7.
            // Only 31 groups are visited here, 0 to 30, so items 0 to 247 are covered.
            for (i = 0; i < (256 / 8 - 1); i++)
            {
                bval = false;
                for (j = 0; j < 8; j++)
                {
                    // The break keeps 8*i+j inside the CPAMB_NB names. A group that starts past
                    // that count finds no name and is skipped.
                    if ((8 * i + j) >= ControllerConfig.CPAMB_NB) break;
                    if (cp.data_sen.amb[8 * i + j].isvalidname())
                    {
                        bval = true;
                        break;
                    }
                }
                // A group is exported only when at least one of its eight items has a valid name.
                // Each row is then written only if its own value is non-zero, under the 0-based
                // name AMB8_i.
                if (bval)
                {
                    strbuilderinit();
                    strbuilder.Append("AMB8_");
                    strbuilder.Append(i.ToString());
                    // For example, with item 26 named and valamb[0,3] = 5, RUN/AMBS gets AMB8_3=5.
                    // CAL/AMBS gets nothing if valamb[1,3] is 0.
                    if ((bval == true) && (cp.data_se.userrun.valamb[0, i] != 0))
                    {
                        el.Add(new XAttribute(strbuilder.ToString(), cp.data_se.userrun.valamb[0, i]));
                    }
                    if ((bval == true) && (cp.data_se.userrun.valamb[1, i] != 0))
                    {
                        e.Add(new XAttribute(strbuilder.ToString(), cp.data_se.userrun.valamb[1, i]));
                    }
                }
            }

            XDoc.Element("MODULO").Element("USERRUN").Element("RUN").Add(new XElement("AMBLISTS"));
            XDoc.Element("MODULO").Element("USERRUN").Element("CAL").Add(new XElement("AMBLISTS"));
            el = XDoc.Element("MODULO").Element("USERRUN").Element("RUN").Element("AMBLISTS");
            e = XDoc.Element("MODULO").Element("USERRUN").Element("CAL").Element("AMBLISTS");
            // Ambiance lists use 16 groups, covering items 0 to 127. The inner break stops at
            // CPAMB_LIST_NB.
            for (i = 0; i < (128 / 8); i++)
            {
                bval = false;
                for (j = 0; j < 8; j++)
                {
                    if ((8 * i + j) >= ControllerConfig.CPAMB_LIST_NB) break;
                    if (cp.data_sen.amblist[8 * i + j].isvalidname())
                    {
                        bval = true;
                        break;
                    }
                }
                if (bval)
                {
                    strbuilderinit();
                    strbuilder.Append("AMBLIST8_");
                    strbuilder.Append(i.ToString());
                    // The same rule as for ambiances: a non-zero row 0 value goes to RUN and a
                    // non-zero row 1 value goes to CAL, both named AMBLIST8_i.
                    if (cp.data_se.userrun.valamblist[0, i] != 0)
                    {
                        el.Add(new XAttribute(strbuilder.ToString(), cp.data_se.userrun.valamblist[0, i]));
                    }
                    if (cp.data_se.userrun.valamblist[1, i] != 0)
                    {
                        e.Add(new XAttribute(strbuilder.ToString(), cp.data_se.userrun.valamblist[1, i]));
                    }
                }
            }

            XDoc.Element("MODULO").Element("USERRUN").Element("RUN").Add(new XElement("AMBCWS"));
            XDoc.Element("MODULO").Element("USERRUN").Element("CAL").Add(new XElement("AMBCWS"));
            el = XDoc.Element("MODULO").Element("USERRUN").Element("RUN").Element("AMBCWS");
            e = XDoc.Element("MODULO").Element("USERRUN").Element("CAL").Element("AMBCWS");
            // AMBCW entries use 32 groups, covering items 0 to 255. The inner break stops at
            // CPAMBCW_NB.
            for (i = 0; i < (256 / 8); i++)
            {
                bval = false;
                for (j = 0; j < 8; j++)
                {
                    if ((8 * i + j) >= ControllerConfig.CPAMBCW_NB) break;
                    if (cp.data_sen.ambcw[8 * i + j].isvalidname())
                    {
                        bval = true;
                        break;
                    }
                }
                if (bval)
                {
                    strbuilderinit();
                    strbuilder.Append("AMBCW8_");
                    strbuilder.Append(i.ToString());
                    if ((bval == true) && (cp.data_se.userrun.valambcw[0, i] != 0))
                    {
                        el.Add(new XAttribute(strbuilder.ToString(), cp.data_se.userrun.valambcw[0, i]));
                    }
                    if ((bval == true) && (cp.data_se.userrun.valambcw[1, i] != 0))
                    {
                        e.Add(new XAttribute(strbuilder.ToString(), cp.data_se.userrun.valambcw[1, i]));
                    }
                }
            }

            XDoc.Element("MODULO").Element("USERRUN").Element("RUN").Add(new XElement("SCNDYNS"));
            XDoc.Element("MODULO").Element("USERRUN").Element("CAL").Add(new XElement("SCNDYNS"));
            el = XDoc.Element("MODULO").Element("USERRUN").Element("RUN").Element("SCNDYNS");
            e = XDoc.Element("MODULO").Element("USERRUN").Element("CAL").Element("SCNDYNS");
            // Dynamics use 32 groups, covering items 0 to 255. The inner break stops at
            // CPSCNDYN_NB. Names are SCNDYN8_i, with i from 0.
            for (i = 0; i < (256 / 8); i++)
            {
                bval = false;
                for (j = 0; j < 8; j++)
                {
                    if ((8 * i + j) >= ControllerConfig.CPSCNDYN_NB) break;
                    if (cp.data_sen.scndyn[8 * i + j].isvalidname())
                    {
                        bval = true;
                        break;
                    }
                }
                if (bval)
                {
                        strbuilderinit();
                        strbuilder.Append("SCNDYN8_");
                        strbuilder.Append(i.ToString());
                        if ((cp.data_se.userrun.valscndyn[0, i] != 0))
                        {
                            el.Add(new XAttribute(strbuilder.ToString(), cp.data_se.userrun.valscndyn[0, i]));
                        }
                        if ((cp.data_se.userrun.valscndyn[1, i] != 0))
                        {
                            e.Add(new XAttribute(strbuilder.ToString(), cp.data_se.userrun.valscndyn[1, i]));
                        }
                }
            }

            XDoc.Element("MODULO").Element("USERRUN").Element("RUN").Add(new XElement("CONDS"));
            XDoc.Element("MODULO").Element("USERRUN").Element("CAL").Add(new XElement("CONDS"));
            el = XDoc.Element("MODULO").Element("USERRUN").Element("RUN").Element("CONDS");
            e = XDoc.Element("MODULO").Element("USERRUN").Element("CAL").Element("CONDS");
            // Conditions use 31 groups, covering items 0 to 247. The inner break stops at
            // CPCOND_NB.
            for (i = 0; i < 31; i++)
            {
                bval = false;
                for (j = 0; j < 8; j++)
                {
                    if ((8 * i + j) >= ControllerConfig.CPCOND_NB) break;
                    if (cp.data_sen.cond[8 * i + j].isvalidname())
                    {
                        bval = true;
                        break;
                    }
                }
                if (bval)
                {
                    strbuilderinit();
                    strbuilder.Append("COND8_");
                    strbuilder.Append(i.ToString());
                    if (cp.data_se.userrun.valcond[0, i] != 0)
                    {
                        el.Add(new XAttribute(strbuilder.ToString(), cp.data_se.userrun.valcond[0, i]));
                    }
                    if (cp.data_se.userrun.valcond[1, i] != 0)
                    {
                        e.Add(new XAttribute(strbuilder.ToString(), cp.data_se.userrun.valcond[1, i]));
                    }
                }
            }

            XDoc.Element("MODULO").Element("USERRUN").Element("RUN").Add(new XElement("CONDLISTS"));
            XDoc.Element("MODULO").Element("USERRUN").Element("CAL").Add(new XElement("CONDLISTS"));
            el = XDoc.Element("MODULO").Element("USERRUN").Element("RUN").Element("CONDLISTS");
            e = XDoc.Element("MODULO").Element("USERRUN").Element("CAL").Element("CONDLISTS");
            // Condition lists use 16 groups, covering items 0 to 127. The inner break stops at
            // CPCOND_LIST_NB.
            for (i = 0; i < (128 / 8); i++)
            {
                bval = false;
                for (j = 0; j < 8; j++)
                {
                    if ((8 * i + j) >= ControllerConfig.CPCOND_LIST_NB) break;
                    if (cp.data_sen.condlist[8 * i + j].isvalidname())
                    {
                        bval = true;
                        break;
                    }
                }
                if (bval)
                {
                    strbuilderinit();
                    strbuilder.Append("CONDLIST8_");
                    strbuilder.Append(i.ToString());

                    if (cp.data_se.userrun.valcondlist[0, i] != 0)
                    {
                        el.Add(new XAttribute(strbuilder.ToString(), cp.data_se.userrun.valcondlist[0, i]));
                    }
                    if (cp.data_se.userrun.valcondlist[1, i] != 0)
                    {
                        e.Add(new XAttribute(strbuilder.ToString(), cp.data_se.userrun.valcondlist[1, i]));
                    }
                }
            }

            // The calendar flags go on RUN only and read only row 0 of each valcal table. The flag
            // is written as 1 whenever the stored value is non-zero, so the stored value itself is
            // not exported. CAL gets no such flags.
            el = XDoc.Element("MODULO").Element("USERRUN").Element("RUN");


            if (cp.data_se.userrun.valcalday[0] != 0)
            {
                el.Add(new XAttribute("CALDAY", 1));
            }

            if (cp.data_se.userrun.valcalweek[0] != 0)
            {
                el.Add(new XAttribute("CALWEEK", 1));
            }

            if (cp.data_se.userrun.valcalmonth[0] != 0)
            {
                el.Add(new XAttribute("CALMONTH", 1));
            }

            if (cp.data_se.userrun.valcalyear[0] != 0)
            {
                el.Add(new XAttribute("CALYEAR", 1));
            }

            //-------------------------------------------------------------------------------------------
            //save lcd parameters from eeprom to ram config
            //-------------------------------------------------------------------------------------------
            e = XDoc.Element("MODULO").Element("SCREEN");
            // SCREEN gets one LN per line up to screenline.nb, with NB from 1. Here e is the
            // container and el is the line, the reverse of the roles used above.
            for (i = 0; i < cp.data.CPinfodata.screenline.nb; i++)
            {
                e.Add(new XElement("LN", new XAttribute("NB", i + 1)));
                el = e.Descendants("LN").FirstOrDefault(q => (int)q.Attribute("NB") == i + 1);
                // Each line always writes eight attributes, _0 to _7, read from data[0] to
                // data[7]. This counter starts at 0, unlike most counted names in the export.
                for (j = 0; j < 8; j++)
                {
                    strbuilderinit();
                    strbuilder.Append("_");
                    strbuilder.Append(j.ToString());
                    el.Add(new XAttribute(strbuilder.ToString(), cp.data.CPscreenline[i].data[j]));
                }
            }
        }
    }
}
