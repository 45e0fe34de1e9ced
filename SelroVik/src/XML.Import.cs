/*
 * Fills a ControllerConfig from the XML document held in XDoc. It reads the DALI buses, projectors
 * and their colours, sensors, ambiances and their lists, colour-temperature ambiances, dynamic
 * scenes, conditions and their lists, calendars, user run settings and screen lines. The single
 * method walks the MODULO root section by section in a fixed order. It finds most numbered items
 * by matching their NB text against a loop counter, then copies the attributes it finds into
 * cp.data, names into cp.data_sen, and scene levels, calendar entries and run settings into
 * cp.data_se. Fields whose attribute is absent keep what cp already held, and most sections also
 * write an item count into cp.data.CPinfodata.
 */
using Plant;
using System;
using System.Linq;
using System.Text;
using System.Net.NetworkInformation;
using FenvoVik;
using System.Xml.Linq;
using System.Net.Mail;
using System.Runtime.InteropServices;


namespace SelroVik
{
    public partial class XML
    {
        #region loadToCP
        /// <summary>
        /// Returns with cp unchanged when the document has no MODULO root. Past that check,
        /// sections such as DALI/OUT1, PROJS, AMBS, CALS or USERRUN are reached through plain
        /// Element chains, so a missing one throws a NullReferenceException and leaves cp partly
        /// filled. Only the OUT2 address list, the OUT1 scene list and the OUT2 scenes are tested
        /// for null first. An attribute that byte.Parse, UInt16.Parse or Int16.Parse cannot read
        /// also throws out of the method, except for an ambiance PROJ VALUE.
        /// </summary>
        public void loadToCPclass(ref ControllerConfig cp)
        {
            // xml and tmp are reused as cursors: xml for the current section, tmp for the current
            // numbered item inside it.
            XElement xml;
            XElement tmp;
            if (XDoc.Element("MODULO") == null)
                return;
            // DALIOUT1
            xml = XDoc.Element("MODULO").Element("DALI").Element("OUT1").Element("ADRS");
            // Addresses are the one item numbered from 0 in the document, so ADR NB 0 fills
            // address index 0.
            for (int i = 0; i < ControllerConfig.CPDALI_BAL_NB; i++)
            {
                XElement tmpadrs;
                // FirstOrDefault keeps the first ADR in document order whose NB text equals
                // i.ToString(), so a duplicate NB is ignored and an NB written as 01 never
                // matches. An ADR without NB makes the lambda throw. The same lookup pattern
                // serves every numbered item below.
                tmpadrs = xml.Descendants("ADR").FirstOrDefault(a => a.Attribute("NB").Value == i.ToString());
                // For example, GROUP 3 reaches setsinglegr as 2. The subtraction is done in int
                // and cast back unchecked, so GROUP 0 would be passed as 255.
                if (tmpadrs != null && tmpadrs.Attribute("GROUP") != null)
                {
                    // GROUP is numbered from 1 (17 for several groups) and handed to setsinglegr
                    // as 0..15 with the address index. Addresses with no entry or no GROUP
                    // attribute keep whatever value cp already holds.
                    cp.data.CPdalibal.setsinglegr((byte)i, (byte)(byte.Parse(tmpadrs.Attribute("GROUP").Value) - 1));
                }
            }
            // NAME, TYPE, NOK and AFFECT are each optional. A group missing an attribute keeps
            // that field's previous value, and a group number with no entry changes nothing.
            xml = XDoc.Element("MODULO").Element("DALI").Element("OUT1").Element("GROUPS");
            // Groups of both buses are numbered 1 to 16 in the document and stored at index NB-1.
            for (int i = 1; i <= ControllerConfig.CPDALI_GR_NB; i++)
            {
                tmp = xml.Descendants("GROUP").FirstOrDefault(a => a.Attribute("NB").Value == i.ToString());
                if (tmp != null)
                {
                    if (tmp.Attribute("NAME") != null)
                        cp.data_sen.dali_gr[i - 1].getNameFromstr(tmp.Attribute("NAME").Value);
                    if (tmp.Attribute("TYPE") != null)
                        cp.data.CPdaligrtp.gr[i - 1].type = byte.Parse(tmp.Attribute("TYPE").Value);
                    if (tmp.Attribute("NOK") != null)
                        cp.data.CPdaligrtp.gr[i - 1].defaultvalue = byte.Parse(tmp.Attribute("NOK").Value);
                    if (tmp.Attribute("AFFECT") != null)
                        cp.data.CPdaligrtp.gr[i - 1].projchaffect = byte.Parse(tmp.Attribute("AFFECT").Value);
                }
            }
            xml = XDoc.Element("MODULO").Element("DALI").Element("OUT1").Element("TYPES");
            // Types are numbered 1 to 16 and stored at index NB-1.
            for (int i = 0; i < ControllerConfig.CPDALI_TYPE_NB; i++)
            {
                tmp = xml.Descendants("TYPE").FirstOrDefault(a => a.Attribute("NB").Value == (i + 1).ToString());
                if (tmp != null)
                {
                    if (tmp.Attribute("NAME") != null)
                        cp.data_sen.dali_grtype[i].getNameFromstr(tmp.Attribute("NAME").Value);
                    if (tmp.Attribute("MIN") != null)
                        cp.data.CPdaligrtp.type[i].valmin = byte.Parse(tmp.Attribute("MIN").Value);
                    if (tmp.Attribute("MAX") != null)
                        cp.data.CPdaligrtp.type[i].valmax = byte.Parse(tmp.Attribute("MAX").Value);
                    if (tmp.Attribute("FORMAT") != null)
                        cp.data.CPdaligrtp.type[i].format = byte.Parse(tmp.Attribute("FORMAT").Value);
                    // Nine calibration points are read, CAL_0 to CAL_8, into calibration[0..8].
                    // The attribute name is built in strbuilder after strbuilderinit and turned
                    // into a string each time it is used. A point without its attribute keeps its
                    // old byte.
                    for (int a = 0; a < 9; a++)
                    {
                        strbuilderinit();
                        strbuilder.Append("CAL_");
                        strbuilder.Append(a.ToString());
                        if (tmp.Attribute(strbuilder.ToString()) != null)
                            cp.data.CPdaligrtp.type[i].calibration[a] = byte.Parse(tmp.Attribute(strbuilder.ToString()).Value);
                    }
                }
            }
            // These three counts are set to 1 whatever the DALICAPTS section holds; no DMX data is
            // read anywhere in this method.
            cp.data.CPinfodata.dmxgrtp.nb = 1;
            cp.data.CPinfodata.dmxchannel.nb = 1;
            cp.data.CPinfodata.dalicapt8.nb = 1;
            xml = XDoc.Element("MODULO").Element("DALI").Element("OUT1").Element("DALICAPTS");
            // Bus sensors are numbered 1 to 8, stored at NB-1. TYPE is read as UInt16, while ADR
            // and PARAM_0 to PARAM_3 are read as bytes.
            for (int i = 0; i < ControllerConfig.CPDALI_CAPT_NB; i++)
            {
                tmp = xml.Descendants("DALICAPT").FirstOrDefault(a => a.Attribute("NB").Value == (i + 1).ToString());
                if (tmp != null)
                {
                    if (tmp.Attribute("NAME") != null)
                        cp.data_sen.dalicapt[i].getNameFromstr(tmp.Attribute("NAME").Value);
                    if (tmp.Attribute("ADR") != null)
                        cp.data.CPdalicaptarray.cpdalicapt[i].adr = byte.Parse(tmp.Attribute("ADR").Value);
                    if (tmp.Attribute("TYPE") != null)
                        cp.data.CPdalicaptarray.cpdalicapt[i].type = UInt16.Parse(tmp.Attribute("TYPE").Value);
                    if (tmp.Attribute("PARAM_0") != null)
                        cp.data.CPdalicaptarray.cpdalicapt[i].param[0] = byte.Parse(tmp.Attribute("PARAM_0").Value);

                    if (tmp.Attribute("PARAM_1") != null)
                        cp.data.CPdalicaptarray.cpdalicapt[i].param[1] = byte.Parse(tmp.Attribute("PARAM_1").Value);

                    if (tmp.Attribute("PARAM_2") != null)
                        cp.data.CPdalicaptarray.cpdalicapt[i].param[2] = byte.Parse(tmp.Attribute("PARAM_2").Value);
                    if (tmp.Attribute("PARAM_3") != null)
                        cp.data.CPdalicaptarray.cpdalicapt[i].param[3] = byte.Parse(tmp.Attribute("PARAM_3").Value);
                }
            }
            // The null-conditional on OUT2 makes the second bus optional. Without OUT2 or its ADRS
            // element, the whole block is skipped, its counts stay as they were and no bus 2 array
            // changes. Once ADRS exists, GROUPS and TYPES under OUT2 are reached without a null
            // check and must be present.
            xml = XDoc.Element("MODULO").Element("DALI").Element("OUT2")?.Element("ADRS");
            if (xml != null)
            {
                // Both bus 2 counts become 1 as soon as the address list exists, even if it is
                // empty.
                cp.data.CPinfodata.daligrtp2.nb = 1;
                cp.data.CPinfodata.dalibal2.nb = 1;
                for (int i = 0; i < ControllerConfig.CPDALI_BAL_NB; i++)
                {
                    XElement tmpadrs;
                    // For every bus 2 address, the code first clears its group value.
                    cp.data.CPdalibal2.grval[i] = 0;
                    // This uses the same lookup as bus 1: NB numbered from 0, with GROUP shifted
                    // down by one before setsinglegr. Because grval[i] was just zeroed, an address
                    // with no entry ends at 0 instead of its previous value.
                    tmpadrs = xml.Descendants("ADR").FirstOrDefault(a => a.Attribute("NB").Value == i.ToString());
                    if (tmpadrs != null && tmpadrs.Attribute("GROUP") != null)
                    {
                        cp.data.CPdalibal2.setsinglegr((byte)i, (byte)(byte.Parse(tmpadrs.Attribute("GROUP").Value) - 1));
                    }
                }
                xml = XDoc.Element("MODULO").Element("DALI").Element("OUT2").Element("GROUPS");
                // This loop counts from 0 and matches NB against i + 1, which gives the same NB-1
                // placement as the bus 1 group loop that counts from 1.
                for (int i = 0; i < ControllerConfig.CPDALI_GR_NB; i++)
                {
                    tmp = xml.Descendants("GROUP").FirstOrDefault(a => a.Attribute("NB").Value == (i + 1).ToString());
                    if (tmp != null)
                    {
                        if (tmp.Attribute("NAME") != null)
                            cp.data_sen.dali_gr2[i].getNameFromstr(tmp.Attribute("NAME").Value);
                        if (tmp.Attribute("TYPE") != null)
                            cp.data.CPdaligrtp2.gr[i].type = byte.Parse(tmp.Attribute("TYPE").Value);
                        if (tmp.Attribute("NOK") != null)
                            cp.data.CPdaligrtp2.gr[i].defaultvalue = byte.Parse(tmp.Attribute("NOK").Value);
                        if (tmp.Attribute("AFFECT") != null)
                            cp.data.CPdaligrtp2.gr[i].projchaffect = byte.Parse(tmp.Attribute("AFFECT").Value);
                    }
                }
                // Bus 2 types follow the bus 1 layout. MIN, MAX, FORMAT and the nine CAL_ points
                // go into CPdaligrtp2.type[NB-1], and names go into dali_grtype2.
                xml = XDoc.Element("MODULO").Element("DALI").Element("OUT2").Element("TYPES");
                for (int i = 0; i < ControllerConfig.CPDALI_TYPE_NB; i++)
                {
                    tmp = xml.Descendants("TYPE").FirstOrDefault(a => a.Attribute("NB").Value == (i + 1).ToString());
                    if (tmp != null)
                    {
                        if (tmp.Attribute("NAME") != null)
                            cp.data_sen.dali_grtype2[i].getNameFromstr(tmp.Attribute("NAME").Value);
                        if (tmp.Attribute("MIN") != null)
                            cp.data.CPdaligrtp2.type[i].valmin = byte.Parse(tmp.Attribute("MIN").Value);
                        if (tmp.Attribute("MAX") != null)
                            cp.data.CPdaligrtp2.type[i].valmax = byte.Parse(tmp.Attribute("MAX").Value);
                        if (tmp.Attribute("FORMAT") != null)
                            cp.data.CPdaligrtp2.type[i].format = byte.Parse(tmp.Attribute("FORMAT").Value);
                        for (int a = 0; a < 9; a++)
                        {
                            strbuilderinit();
                            strbuilder.Append("CAL_");
                            strbuilder.Append(a.ToString());
                            if (tmp.Attribute(strbuilder.ToString()) != null)
                                cp.data.CPdaligrtp2.type[i].calibration[a] = byte.Parse(tmp.Attribute(strbuilder.ToString()).Value);
                        }
                    }
                }
            }
            //DALISCENES
            xml = XDoc.Element("MODULO").Element("DALI").Element("OUT1").Element("SCENES");
            // Without OUT1/SCENES no scene is read and both scene counts keep their previous
            // values, because they are written only when a named scene is found.
            if (xml != null)
            {
                for (int i = 0; i < ControllerConfig.CPDALISCENE_NB; i++)
                {
                    // Scenes are numbered 1 to 16 in OUT1/SCENES and OUT2/SCENES. A scene is
                    // applied only if its OUT1 entry has a NAME attribute; without one, its OUT1
                    // and OUT2 levels are skipped entirely.
                    tmp = xml.Descendants("SCENE").FirstOrDefault(a => a.Attribute("NB").Value == (i + 1).ToString());
                    if (tmp != null)
                    {
                        if (tmp.Attribute("NAME") != null)
                        {
                            cp.data_sen.daliscene[i].getNameFromstr(tmp.Attribute("NAME").Value);
                            // Both scene counts become the highest named scene index plus one,
                            // because indices are walked upward. For example, named scenes 0 and 5
                            // give a count of 6 (NB 1 and 6).
                            cp.data.CPinfodata.daliscene.nb = (UInt16)(i + 1);
                            cp.data.CPinfodata.daliscene2.nb = (UInt16)(i + 1);
                            XElement val;
                            val = tmp;
                            if (val != null)
                            {
                                // Scene levels use attributes _0, _1 and so on, one per bus
                                // address index, stored in data_se.daliscene[i].value[j]. An
                                // address without an attribute keeps its old level.
                                for (int j = 0; j < ControllerConfig.CPDALI_BAL_NB; j++)
                                {
                                    strbuilderinit();
                                    strbuilder.Append("_");
                                    strbuilder.Append(j.ToString());
                                    if (val.Attribute(strbuilder.ToString()) != null)
                                        cp.data_se.daliscene[i].value[j] = byte.Parse(val.Attribute(strbuilder.ToString()).Value);
                                }
                            }
                            // The OUT2 scene with the same NB is found through null-conditionals,
                            // so a document without OUT2 or OUT2/SCENES yields null and bus 2
                            // levels are left alone. Every SCENE under OUT2 must still carry NB,
                            // or the lambda throws.
                            val = XDoc.Element("MODULO").Element("DALI").Element("OUT2")?.Element("SCENES")?.Descendants("SCENE").FirstOrDefault(a => a.Attribute("NB").Value == (i + 1).ToString());
                            if (val != null)
                            {
                                for (int j = 0; j < ControllerConfig.CPDALI_BAL_NB; j++)
                                {
                                    strbuilderinit();
                                    strbuilder.Append("_");
                                    strbuilder.Append(j.ToString());
                                    if (val.Attribute(strbuilder.ToString()) != null)
                                        cp.data_se.daliscene2[i].value[j] = byte.Parse(val.Attribute(strbuilder.ToString()).Value);
                                }
                            }
                        }
                    }
                }
            }
            // PROJECT TYPES
            xml = XDoc.Element("MODULO").Element("PROJS");
            // The projector count is fixed at 1. PROJ entries with NB 1 to 32 are read whatever
            // that count holds.
            cp.data.CPinfodata.projset.nb = 1;
            for (int i = 0; i < ControllerConfig.CPPROJ_NB; i++)
            {
                tmp = xml.Descendants("PROJ").FirstOrDefault(a => a.Attribute("NB").Value == (i + 1).ToString());
                if (tmp != null)
                {
                    if (tmp.Attribute("NAME") != null)
                        cp.data_sen.proj[i].getNameFromstr(tmp.Attribute("NAME").Value);
                    if (tmp.Attribute("TYPE") != null)
                        cp.data.CPprojset.projtype[i] = byte.Parse(tmp.Attribute("TYPE").Value);
                }
            }
            // The type count starts at 0 and is raised only by types that carry NAME, so it ends
            // as the highest named NB. For example, named types 1 and 3 give a count of 3. A
            // PROJTYPE with CHANNELS but no NAME still stores its channel count without being
            // counted.
            cp.data.CPinfodata.projtype.nb = 0;
            for (int i = 0; i < ControllerConfig.CPPROJ_TYPE_NBMAX; i++)
            {
                tmp = xml.Descendants("PROJTYPE").FirstOrDefault(a => a.Attribute("NB").Value == (i + 1).ToString());
                if (tmp != null)
                {
                    if (tmp.Attribute("NAME") != null)
                    {
                        cp.data_sen.projtype[i].getNameFromstr(tmp.Attribute("NAME").Value);
                        cp.data.CPinfodata.projtype.nb = (UInt16)(i + 1);
                    }
                    if (tmp.Attribute("CHANNELS") != null)
                        cp.data.CPprojset.projtypechannelsnb[i] = byte.Parse(tmp.Attribute("CHANNELS").Value);
                }
            }
            // PROJECT COLORS
            xml = XDoc.Element("MODULO").Element("PROJCOLORS");
            // Every PROJCOLOR is visited in document order instead of being looked up by number,
            // so when an NB repeats, the later entry overwrites the attributes it carries.
            foreach (XElement col in xml.Descendants("PROJCOLOR"))
            {
                if (col.Attribute("NB") != null)
                {
                    UInt16 num;
                    // NB is used directly as the array index, not NB-1. Bits 7 and up select the
                    // projector type block and the low seven bits the colour within it, so NB 130
                    // lands at index 130, in type block 1, position 2. An NB past the end of
                    // either table is skipped.
                    num = UInt16.Parse(col.Attribute("NB").Value);
                    if (num >= cp.data.CPprojcolor.Length || num >= cp.data_sen.projcolor.Length)
                        continue;
                    // The colour count tracks the highest NB with bit 7 masked off, plus one, so a
                    // colour with NB 130 counts as 3. The count is never reset before this loop, so
                    // it starts from whatever cp already held.
                    if (cp.data.CPinfodata.projcolor16.nb <= (num & 127))
                        cp.data.CPinfodata.projcolor16.nb = (UInt16)((num & 127) + 1);
                    // NAME goes to data_sen.projcolor[num], and _0 to _3 give the four bytes of
                    // CPprojcolor[num].value. Absent attributes keep their old bytes.
                    if (col.Attribute("NAME") != null)
                        cp.data_sen.projcolor[num].getNameFromstr(col.Attribute("NAME").Value);
                    if (col.Attribute("_0") != null)
                        cp.data.CPprojcolor[num].value[0] = byte.Parse(col.Attribute("_0").Value);
                    if (col.Attribute("_1") != null)
                        cp.data.CPprojcolor[num].value[1] = byte.Parse(col.Attribute("_1").Value);
                    if (col.Attribute("_2") != null)
                        cp.data.CPprojcolor[num].value[2] = byte.Parse(col.Attribute("_2").Value);
                    if (col.Attribute("_3") != null)
                        cp.data.CPprojcolor[num].value[3] = byte.Parse(col.Attribute("_3").Value);
                }
            }
            // The count is rounded up to a multiple of 16: 21 becomes (21 & 0xFFF0) + 16 = 32,
            // while 16 or 0 stay as they are. The rounded count is the stride used by the move
            // below.
            if ((cp.data.CPinfodata.projcolor16.nb & 0xFFF0) != cp.data.CPinfodata.projcolor16.nb)
                cp.data.CPinfodata.projcolor16.nb = (UInt16)((cp.data.CPinfodata.projcolor16.nb & 0xFFF0) + 16);
            // NB gives each projector type 128 places, while the tables hold the colours of each
            // type right after the previous type's (proj_getindexcolor): the colours of the types
            // after the first move down to their place, in increasing order so none is overwritten.
            for (int n = 128; n < cp.data.CPprojcolor.Length; n++)
            {
                // dst keeps the position within the type but replaces the 128-slot block with a
                // stride of the rounded count. With a count of 32, index 128 (type 1, position 0)
                // moves to 32, 159 moves to 63, and 256 (type 2) moves to 64. With a count of 128,
                // dst equals n for every slot and nothing moves.
                int dst = (n >> 7) * cp.data.CPinfodata.projcolor16.nb + (n & 127);
                if (dst == n)
                    continue;
                // Only positions below the count are copied; a slot at or past it, such as 160
                // with a count of 32, is only cleared. While the count is at most 128, dst never
                // exceeds n, so each target was already visited and is written after any clearing
                // of it.
                if ((n & 127) < cp.data.CPinfodata.projcolor16.nb)
                {
                    cp.data.CPprojcolor[dst] = cp.data.CPprojcolor[n];
                    cp.data_sen.projcolor[dst] = cp.data_sen.projcolor[n];
                }
                // Each visited slot that moved is reset to a new CPPROJCOLOR and CPNAME after its
                // copy, so the area above the packed colours ends empty.
                cp.data.CPprojcolor[n] = new ControllerConfig.CPPROJCOLOR();
                cp.data_sen.projcolor[n] = new ControllerConfig.CPNAME();
            }
            //CAPTS
            xml = XDoc.Element("MODULO").Element("CAPTS");
            // The sensor count is fixed at 1. CAPT entries 1 to 32 fill ID and MASK.
            cp.data.CPinfodata.capt32.nb = 1;
            for (int i = 0; i < ControllerConfig.CPCAPT_NB; i++)
            {
                tmp = xml.Descendants("CAPT").FirstOrDefault(a => a.Attribute("NB").Value == (i + 1).ToString());
                if (tmp != null)
                {
                    if (tmp.Attribute("NAME") != null)
                        cp.data_sen.capt[i].getNameFromstr(tmp.Attribute("NAME").Value);
                    if (tmp.Attribute("ID") != null)
                        cp.data.CPcaptarray.cpcapt[i].id = byte.Parse(tmp.Attribute("ID").Value);
                    if (tmp.Attribute("MASK") != null)
                        cp.data.CPcaptarray.cpcapt[i].mask = byte.Parse(tmp.Attribute("MASK").Value);
                }
            }
            //AMBS
            xml = XDoc.Element("MODULO").Element("AMBS");
            cp.data.CPinfodata.amb.nb = 0;
            // Ambiances are numbered 1 to 255 and stored at NB-1, like every item below. The count
            // is set to the highest present NB, even when numbers are missing below it.
            for (int i = 0; i < ControllerConfig.CPAMB_NB; i++)
            {

                tmp = xml.Descendants("AMB").FirstOrDefault(a => a.Attribute("NB").Value == (i + 1).ToString());
                if (tmp != null)
                {
                    cp.data.CPinfodata.amb.nb = (UInt16)(i + 1);
                    string t;
                    // The explicit string cast of an XAttribute gives null when the attribute is
                    // missing, which takes the place of the separate null test used in the
                    // sections above.
                    t = (string)tmp.Attribute("NAME");
                    if (t != null)
                        cp.data_sen.amb[i].getNameFromstr(t);
                    // PROG is read as UInt16, while HYST, ASVDETECT, ASVVALUE and ASVSENSI are
                    // read as bytes; each is optional.
                    if (tmp.Attribute("PROG") != null)
                        cp.data.CPamb[i].prog = UInt16.Parse(tmp.Attribute("PROG").Value);
                    if (tmp.Attribute("HYST") != null)
                        cp.data.CPamb[i].hysteresysonoff = byte.Parse(tmp.Attribute("HYST").Value);
                    if (tmp.Attribute("ASVDETECT") != null)
                        cp.data.CPamb[i].pasv_detect = byte.Parse(tmp.Attribute("ASVDETECT").Value);
                    if (tmp.Attribute("ASVVALUE") != null)
                        cp.data.CPamb[i].asvvalue = byte.Parse(tmp.Attribute("ASVVALUE").Value);
                    if (tmp.Attribute("ASVSENSI") != null)
                        cp.data.CPamb[i].asvsensitivity = byte.Parse(tmp.Attribute("ASVSENSI").Value);
                    // projs starts at 0 for every ambiance found, so the valid mask is rebuilt
                    // from the document alone and never merged with the old bytes.
                    UInt32 projs;
                    projs = 0;
                    // A bit is set in projs for each PROJ child found, numbered 1 to 32, whether
                    // or not its VALUE parses. The bit values come from CP_mask32bitsOn.
                    for (int j = 0; j < ControllerConfig.CPPROJ_NB; j++)
                    {
                        // PROJ children are searched at any depth below this AMB and matched on NB
                        // 1 to the projector count. The index j is both the proj slot and the
                        // position in CP_mask32bitsOn.
                        XElement proj = tmp.Descendants("PROJ").FirstOrDefault(a => a.Attribute("NB").Value == (j + 1).ToString());
                        if (proj != null)
                        {
                            projs |= ControllerConfig.CP_mask32bitsOn[j];
                            // A PROJ without VALUE still marks that projector as valid but leaves
                            // its level untouched.
                            if (proj.Attribute("VALUE") != null)
                            {
                                // A VALUE that byte.Parse rejects, such as 300 or text, is
                                // swallowed here. proj[j] keeps its old level while the valid bit
                                // stays set. This is the only parse in the method whose failure
                                // does not escape.
                                try
                                {
                                    cp.data.CPamb[i].proj[j] = byte.Parse(proj.Attribute("VALUE").Value);
                                }
                                catch (Exception e)
                                {
                                }
                            }
                        }
                    }
                    // The 32-bit mask fills the first four bytes of projvalid in BitConverter's
                    // byte order, which puts the least significant byte first on a little-endian
                    // machine.
                    Buffer.BlockCopy(BitConverter.GetBytes(projs), 0, cp.data.CPamb[i].projvalid, 0, 4);
                }
            }
            //AMBLSTS
            xml = XDoc.Element("MODULO").Element("AMBLISTS");
            cp.data.CPinfodata.amblist4.nb = 0;
            // Ambiance lists are numbered 1 to 128. Their entries are AMB_1 to AMB_16 in the
            // document and are stored at amb[0..15], one below their name.
            for (int i = 0; i < ControllerConfig.CPAMB_LIST_NB; i++)
            {

                tmp = xml.Descendants("AMBLIST").FirstOrDefault(a => a.Attribute("NB").Value == (i + 1).ToString());
                if (tmp != null)
                {
                    cp.data.CPinfodata.amblist4.nb = (UInt16)(i + 1);
                    string t;

                    t = (string)tmp.Attribute("NAME");
                    if (t != null)
                        cp.data_sen.amblist[i].getNameFromstr(t);
                    // An entry without its AMB_ attribute keeps its previous byte, so a list that
                    // gives only AMB_1 to AMB_3 sets only amb[0..2].
                    for (int j = 0; j < ControllerConfig.CP_SCNAMBLIST_MAXAMBLIST; j++)
                    {
                        strbuilderinit();
                        strbuilder.Append("AMB_");
                        strbuilder.Append((j + 1).ToString());
                        if (tmp.Attribute(strbuilder.ToString()) != null)
                            cp.data.CPamblist[i].amb[j] = byte.Parse(tmp.Attribute(strbuilder.ToString()).Value);
                    }
                }
            }
            //AMBCW
            xml = XDoc.Element("MODULO").Element("AMBCWS");
            // As in the ambiance section, this count is reset to 0 and then set to the highest
            // AMBCW NB found, even if lower numbers are absent.
            cp.data.CPinfodata.ambcw.nb = 0;
            for (int i = 0; i < ControllerConfig.CPAMBCW_NB; i++)
            {

                tmp = xml.Descendants("AMBCW").FirstOrDefault(a => a.Attribute("NB").Value == (i + 1).ToString());
                if (tmp != null)
                {
                    cp.data.CPinfodata.ambcw.nb = (UInt16)(i + 1);
                    string t;
                    t = (string)tmp.Attribute("NAME");
                    if (t != null)
                        cp.data_sen.ambcw[i].getNameFromstr(t);
                    if (tmp.Attribute("PROJ") != null)
                        cp.data.CPambcw[i].projnb = byte.Parse(tmp.Attribute("PROJ").Value);
                    if (tmp.Attribute("MODE") != null)
                        cp.data.CPambcw[i].mode = byte.Parse(tmp.Attribute("MODE").Value);
                    // WARM fills projvalue[0] and COLD fills projvalue[1]. LUXREF and CTREF below
                    // are signed 16-bit values, so a negative reference parses, while one above
                    // 32767 throws.
                    if (tmp.Attribute("WARM") != null)
                        cp.data.CPambcw[i].projvalue[0] = byte.Parse(tmp.Attribute("WARM").Value);
                    if (tmp.Attribute("COLD") != null)
                        cp.data.CPambcw[i].projvalue[1] = byte.Parse(tmp.Attribute("COLD").Value);
                    if (tmp.Attribute("LUXREF") != null)
                        cp.data.CPambcw[i].Luxref = Int16.Parse(tmp.Attribute("LUXREF").Value);
                    if (tmp.Attribute("CTREF") != null)
                        cp.data.CPambcw[i].CTref = Int16.Parse(tmp.Attribute("CTREF").Value);
                    if (tmp.Attribute("DETLUX") != null)
                        cp.data.CPambcw[i].detect_Lux = byte.Parse(tmp.Attribute("DETLUX").Value);
                    if (tmp.Attribute("DETCT") != null)
                        cp.data.CPambcw[i].detect_CT = byte.Parse(tmp.Attribute("DETCT").Value);
                    if (tmp.Attribute("DETLUX2") != null)
                        cp.data.CPambcw[i].detect_Lux2 = byte.Parse(tmp.Attribute("DETLUX2").Value);
                    if (tmp.Attribute("DETCT2") != null)
                        cp.data.CPambcw[i].detect_CT2 = byte.Parse(tmp.Attribute("DETCT2").Value);
                    if (tmp.Attribute("TIME") != null)
                        cp.data.CPambcw[i].progtime = UInt16.Parse(tmp.Attribute("TIME").Value);
                    if (tmp.Attribute("SENSITIVITY") != null)
                        cp.data.CPambcw[i].sensitivity = byte.Parse(tmp.Attribute("SENSITIVITY").Value);
                }
            }
            //SCNDYNS
            xml = XDoc.Element("MODULO").Element("DYNS");
            cp.data.CPinfodata.scndyn.nb = 0;
            for (int i = 0; i < ControllerConfig.CPSCNDYN_NB; i++)
            {

                tmp = xml.Descendants("DYN").FirstOrDefault(a => a.Attribute("NB").Value == (i + 1).ToString());
                if (tmp != null)
                {
                    cp.data.CPinfodata.scndyn.nb = (UInt16)(i + 1);
                    string t;
                    t = (string)tmp.Attribute("NAME");
                    if (t != null)
                        cp.data_sen.scndyn[i].getNameFromstr(t);
                    // PROJS carries the whole projector mask as one decimal UInt32. For example, 5
                    // sets bits 0 and 2. It is copied into projvalid in BitConverter's byte order,
                    // as for ambiances.
                    if (tmp.Attribute("PROJS") != null)
                        Buffer.BlockCopy(BitConverter.GetBytes(UInt32.Parse(tmp.Attribute("PROJS").Value)), 0, cp.data.CPscndyn[i].projvalid, 0, 4);
                    XElement steps;
                    // STEPS must be a direct child of DYN. Its attributes _1 to _N fill
                    // cmd[0..N-1] as UInt16 values, and a DYN without STEPS keeps all its old
                    // values.
                    steps = tmp.Element("STEPS");
                    if (steps != null)
                    {
                        for (int j = 0; j < ControllerConfig.CPSCNDYN_STEPNB; j++)
                        {
                            strbuilderinit();
                            strbuilder.Append("_");
                            strbuilder.Append((j + 1).ToString());
                            if (steps.Attribute(strbuilder.ToString()) != null)
                                cp.data.CPscndyn[i].cmd[j] = UInt16.Parse(steps.Attribute(strbuilder.ToString()).Value);
                        }
                    }
                }
            }
            //CONDS
            xml = XDoc.Element("MODULO").Element("CONDS");
            cp.data.CPinfodata.cond.nb = 0;
            for (int i = 0; i < ControllerConfig.CPCOND_NB; i++)
            {

                tmp = xml.Descendants("COND").FirstOrDefault(a => a.Attribute("NB").Value == (i + 1).ToString());
                if (tmp != null)
                {
                    cp.data.CPinfodata.cond.nb = (UInt16)(i + 1);
                    string t;
                    t = (string)tmp.Attribute("NAME");
                    if (t != null)
                        cp.data_sen.cond[i].getNameFromstr(t);
                    // PROJS uses the same decimal mask format as the dynamic scenes.
                    if (tmp.Attribute("PROJS") != null)
                        Buffer.BlockCopy(BitConverter.GetBytes(UInt32.Parse(tmp.Attribute("PROJS").Value)), 0, cp.data.CPcond[i].projvalid, 0, 4);
                    if (tmp.Attribute("TFORCE") != null)
                        cp.data.CPcond[i].tforcage = byte.Parse(tmp.Attribute("TFORCE").Value);
                    for (int j = 0; j < ControllerConfig.CPCOND_BASENB; j++)
                    {
                        XElement cbase;
                        // Descendants never returns null, so this test never breaks. A missing
                        // CBASE number is an unused slot, which the writer leaves out, and the
                        // slots after it are still read. At most 6 are read.
                        if (tmp.Descendants("CBASE") == null)
                            break;
                        cbase = tmp.Descendants("CBASE").FirstOrDefault(a => a.Attribute("NB").Value == (j + 1).ToString());
                        if (cbase == null)
                            continue;
                        // The reads below are nested. OP1 must exist before DET1 is read, DET1
                        // before OPNUM1, a known OPNUM1 before CONSIGNE1, and CONSIGNE1 before
                        // OP2, MODIF, TFILTRE and RUNTYPE. A base missing any link keeps the old
                        // values of every field past it.
                        if (cbase.Attribute("OP1") != null)
                        {
                            // capt1 keeps the first operator code in its top two bits: 0x40 for
                            // NEW and 0x80 for ET. Any other OP1 text leaves capt1 as it was.
                            if ((string)cbase.Attribute("OP1") == "NEW")
                                cp.data.CPcond[i].cbase[j].capt1 = 0x40;
                            if ((string)cbase.Attribute("OP1") == "ET")
                                cp.data.CPcond[i].cbase[j].capt1 = 0x80;
                            if (cbase.Attribute("DET1") != null)
                            {
                                // DET1 is masked to six bits and added. OP1 ET with DET1 5 gives
                                // 0x85, and DET1 70 contributes only 70 & 63 = 6.
                                cp.data.CPcond[i].cbase[j].capt1 += (byte)(byte.Parse(cbase.Attribute("DET1").Value) & 63);
                                if (cbase.Attribute("OPNUM1") != null)
                                {
                                    // The first comparison goes into the high nibble of opnum,
                                    // from 0x00 for EQ to 0x50 for INFEQ.
                                    switch (cbase.Attribute("OPNUM1").Value)
                                    {
                                        case "EQ":
                                            cp.data.CPcond[i].cbase[j].opnum = 0x0;
                                            break;
                                        case "DIF":
                                            cp.data.CPcond[i].cbase[j].opnum = 0x10;
                                            break;
                                        case "SUP":
                                            cp.data.CPcond[i].cbase[j].opnum = 0x20;
                                            break;
                                        case "INF":
                                            cp.data.CPcond[i].cbase[j].opnum = 0x30;
                                            break;
                                        case "SUPEQ":
                                            cp.data.CPcond[i].cbase[j].opnum = 0x40;
                                            break;
                                        case "INFEQ":
                                            cp.data.CPcond[i].cbase[j].opnum = 0x50;
                                            break;
                                        // An unknown OPNUM1 ends this base through continue on the
                                        // j loop. capt1 is already written, but CONSIGNE1, OP2,
                                        // MODIF, TFILTRE and the run fields are not read.
                                        default:
                                            continue;

                                    }
                                    if (cbase.Attribute("CONSIGNE1") != null)
                                    {
                                        cp.data.CPcond[i].cbase[j].consigne1 = byte.Parse(cbase.Attribute("CONSIGNE1").Value);
                                        if (cbase.Attribute("OP2") != null)
                                        {
                                            // OP2 ET puts 0x80 into capt2 and OU puts 0x40. Any
                                            // other OP2 text leaves capt2 as it was, and DET2 is
                                            // still added to it.
                                            switch (cbase.Attribute("OP2").Value)
                                            {
                                                case "ET":
                                                    cp.data.CPcond[i].cbase[j].capt2 = 0x80;
                                                    break;
                                                case "OU":
                                                    cp.data.CPcond[i].cbase[j].capt2 = 0x40;
                                                    break;
                                            }
                                            if (cbase.Attribute("DET2") != null)
                                            {
                                                cp.data.CPcond[i].cbase[j].capt2 += (byte)(byte.Parse(cbase.Attribute("DET2").Value) & 63);
                                                // Clearing the low nibble keeps only the OPNUM1 code
                                                // before the second comparison from the CPCOND_OP
                                                // constants is merged in. An unknown OPNUM2 leaves
                                                // the low nibble 0, and CONSIGNE2 is still read
                                                // whenever OPNUM2 is present.
                                                cp.data.CPcond[i].cbase[j].opnum &= 0xF0;
                                                if (cbase.Attribute("OPNUM2") != null)
                                                {
                                                    switch (cbase.Attribute("OPNUM2").Value)
                                                    {
                                                        case "EQ":
                                                            cp.data.CPcond[i].cbase[j].opnum |= ControllerConfig.CPCOND_OPEQUAL;
                                                            break;
                                                        case "DIF":
                                                            cp.data.CPcond[i].cbase[j].opnum += ControllerConfig.CPCOND_OPDIFF;
                                                            break;
                                                        case "SUP":
                                                            cp.data.CPcond[i].cbase[j].opnum += ControllerConfig.CPCOND_OPSUP;
                                                            break;
                                                        case "INF":
                                                            cp.data.CPcond[i].cbase[j].opnum += ControllerConfig.CPCOND_OPINF;
                                                            break;
                                                        case "SUPEQ":
                                                            cp.data.CPcond[i].cbase[j].opnum += ControllerConfig.CPCOND_OPSUPEQ;
                                                            break;
                                                        case "INFEQ":
                                                            cp.data.CPcond[i].cbase[j].opnum += ControllerConfig.CPCOND_OPINFEQ;
                                                            break;
                                                    }
                                                    if (cbase.Attribute("CONSIGNE2") != null)
                                                    {
                                                        cp.data.CPcond[i].cbase[j].consigne2 = byte.Parse(cbase.Attribute("CONSIGNE2").Value);
                                                    }
                                                }
                                            }
                                        }
                                        if (cbase.Attribute("MODIF") != null)
                                            cp.data.CPcond[i].cbase[j].modif = byte.Parse(cbase.Attribute("MODIF").Value);
                                        if (cbase.Attribute("TFILTRE") != null)
                                            cp.data.CPcond[i].cbase[j].tfiltrage = byte.Parse(cbase.Attribute("TFILTRE").Value);
                                        // RUNNB is read only when RUNTYPE is present. A base with
                                        // RUNNB alone keeps its old run number.
                                        if (cbase.Attribute("RUNTYPE") != null)
                                        {
                                            cp.data.CPcond[i].cbase[j].run.type = byte.Parse(cbase.Attribute("RUNTYPE").Value);
                                            if (cbase.Attribute("RUNNB") != null)
                                                cp.data.CPcond[i].cbase[j].run.nb = byte.Parse(cbase.Attribute("RUNNB").Value);
                                        }
                                    }
                                }
                            }
                        }
                    }
                }
            }

            //CONDLSTS
            xml = XDoc.Element("MODULO").Element("CONDLISTS");
            cp.data.CPinfodata.condlist4.nb = 0;
            for (int i = 0; i < ControllerConfig.CPCOND_LIST_NB; i++)
            {

                tmp = xml.Descendants("CONDLIST").FirstOrDefault(a => a.Attribute("NB").Value == (i + 1).ToString());
                if (tmp != null)
                {
                    cp.data.CPinfodata.condlist4.nb = (UInt16)(i + 1);
                    string t;

                    t = (string)tmp.Attribute("NAME");
                    if (t != null)
                        cp.data_sen.condlist[i].getNameFromstr(t);
                    // Each list has a fixed 16 entries, COND_1 to COND_16 into cond[0..15]. A
                    // missing attribute keeps its old byte.
                    for (int j = 0; j < 16; j++)
                    {
                        strbuilderinit();
                        strbuilder.Append("COND_");
                        strbuilder.Append((j + 1).ToString());
                        if (tmp.Attribute(strbuilder.ToString()) != null)
                            cp.data.CPcondlist[i].cond[j] = byte.Parse(tmp.Attribute(strbuilder.ToString()).Value);
                    }
                }
            }
            //CALS
            xml = XDoc.Element("MODULO").Element("CALS").Element("DAYS");
            cp.data.CPinfodata.calday.nb = 0;
            // Day calendars are numbered 1 to 128 and hold up to 60 STEP children numbered 1 to
            // 60. Each step has a time given as HOUR and MIN and a run given as RUNTYPE and RUNNB.
            for (int i = 0; i < ControllerConfig.CPCAL_DAY_NB; i++)
            {
                tmp = xml.Descendants("DAY").FirstOrDefault(a => a.Attribute("NB").Value == (i + 1).ToString());
                if (tmp != null)
                {
                    cp.data.CPinfodata.calday.nb = (UInt16)(i + 1);
                    string t;
                    t = (string)tmp.Attribute("NAME");
                    if (t != null)
                        cp.data_sen.calday[i].getNameFromstr(t);
                    // STEP elements are searched at any depth below DAY and stored at def[NB-1] in
                    // data_se. Each of HOUR, MIN, RUNTYPE and RUNNB is optional, so a step giving
                    // only HOUR changes nothing else.
                    for (int j = 0; j < ControllerConfig.CPCAL_DAYSTEPNB; j++)
                    {
                        XElement step;
                        step = tmp.Descendants("STEP").FirstOrDefault(a => a.Attribute("NB").Value == (j + 1).ToString());
                        if (step != null)
                        {
                            if (step.Attribute("HOUR") != null)
                                cp.data_se.calday[i].def[j].h = byte.Parse(step.Attribute("HOUR").Value);
                            if (step.Attribute("MIN") != null)
                                cp.data_se.calday[i].def[j].min = byte.Parse(step.Attribute("MIN").Value);
                            if (step.Attribute("RUNTYPE") != null)
                                cp.data_se.calday[i].def[j].run.type = byte.Parse(step.Attribute("RUNTYPE").Value);
                            if (step.Attribute("RUNNB") != null)
                                cp.data_se.calday[i].def[j].run.nb = byte.Parse(step.Attribute("RUNNB").Value);
                        }
                    }
                }
            }
            // Weeks and months follow the day pattern: the count is reset and then set to the
            // highest NB found, names go into data_sen and values into data_se.
            xml = XDoc.Element("MODULO").Element("CALS").Element("WEEKS");
            cp.data.CPinfodata.calweek.nb = 0;
            for (int i = 0; i < ControllerConfig.CPCAL_WEEK_NB; i++)
            {
                tmp = xml.Descendants("WEEK").FirstOrDefault(a => a.Attribute("NB").Value == (i + 1).ToString());
                if (tmp != null)
                {
                    cp.data.CPinfodata.calweek.nb = (UInt16)(i + 1);
                    string t;
                    t = (string)tmp.Attribute("NAME");
                    if (t != null)
                        cp.data_sen.calweek[i].getNameFromstr(t);
                    // Attributes _1 to _7 give the seven days, stored at day[0..6].
                    for (int j = 0; j < 7; j++)
                    {
                        strbuilderinit();
                        strbuilder.Append("_");
                        strbuilder.Append((j + 1).ToString());
                        if (tmp.Attribute(strbuilder.ToString()) != null)
                            cp.data_se.calweek[i].day[j] = byte.Parse(tmp.Attribute(strbuilder.ToString()).Value);
                    }
                }
            }
            xml = XDoc.Element("MODULO").Element("CALS").Element("MONTHS");
            cp.data.CPinfodata.calmonth.nb = 0;
            for (int i = 0; i < ControllerConfig.CPCAL_MONTH_NB; i++)
            {
                tmp = xml.Descendants("MONTH").FirstOrDefault(a => a.Attribute("NB").Value == (i + 1).ToString());
                if (tmp != null)
                {
                    cp.data.CPinfodata.calmonth.nb = (UInt16)(i + 1);
                    string t;
                    t = (string)tmp.Attribute("NAME");
                    if (t != null)
                        cp.data_sen.calmonth[i].getNameFromstr(t);
                    // Attributes _1 to _28 fill dayinmonth[0..27]; absent ones keep their old
                    // bytes.
                    for (int j = 0; j < 28; j++)
                    {
                        strbuilderinit();
                        strbuilder.Append("_");
                        strbuilder.Append((j + 1).ToString());
                        if (tmp.Attribute(strbuilder.ToString()) != null)
                            cp.data_se.calmonth[i].dayinmonth[j] = byte.Parse(tmp.Attribute(strbuilder.ToString()).Value);

                    }
                }
            }

            xml = XDoc.Element("MODULO").Element("CALS").Element("YEARS");
            cp.data.CPinfodata.calyear.nb = 0;
            // Year calendars are numbered from 0, year 0 being the base. YEARMONTH 1 to 12 hold
            // attributes D1 to D32, stored at monthday[NB-1, 0..31]. A day left out is 128 in year
            // 0 and the year 0 value in the others.
            for (int i = 0; i < ControllerConfig.CPCAL_YEAR_NB; i++)
            {
                // NB is compared with i itself, so the count set below is the highest NB plus one:
                // YEAR 0 and YEAR 2 give a count of 3.
                tmp = xml.Descendants("YEAR").FirstOrDefault(a => a.Attribute("NB").Value == i.ToString());
                if (tmp != null)
                {
                    cp.data.CPinfodata.calyear.nb = (UInt16)(i + 1);
                    // A missing YEARMONTH leaves month null, so all 32 days of that month take the
                    // fallback value.
                    for (int m = 0; m < 12; m++)
                    {
                        XElement month = tmp.Descendants("YEARMONTH").FirstOrDefault(a => a.Attribute("NB").Value == (m + 1).ToString());
                        for (int j = 0; j < 32; j++)
                        {
                            strbuilderinit();
                            strbuilder.Append("D");
                            strbuilder.Append((j + 1).ToString());
                            // The fallback reads calyear[0], which the upward loop has already
                            // filled when year 0 is present. If there is no YEAR 0, later years
                            // copy whatever calyear[0] held before this import.
                            if (month != null && month.Attribute(strbuilder.ToString()) != null)
                                cp.data_se.calyear[i].monthday[m, j] = byte.Parse(month.Attribute(strbuilder.ToString()).Value);
                            else
                                cp.data_se.calyear[i].monthday[m, j] = (i == 0) ? (byte)128 : cp.data_se.calyear[0].monthday[m, j];
                        }
                    }
                }
            }

            // USERRUN, its RUN and CAL children, and each sub-element named below are required; a
            // missing one throws. RUN fills row 0 and CAL fills row 1 of every userrun table.
            XElement xmluserrun = XDoc.Element("MODULO").Element("USERRUN");
            tmp = xmluserrun.Element("RUN").Element("AMBS");
            XElement tmp2 = xmluserrun.Element("CAL").Element("AMBS");
            // Attribute names count from 0 here, AMB8_0 to AMB8_30, unlike the item numbers above.
            // A missing attribute keeps its old byte.
            for (int i = 0; i < 31; i++)
            {
                strbuilderinit();
                strbuilder.Append("AMB8_");
                strbuilder.Append(i.ToString());
                if (tmp.Attribute(strbuilder.ToString()) != null)
                    cp.data_se.userrun.valamb[0, i] = byte.Parse(tmp.Attribute(strbuilder.ToString()).Value);
                if (tmp2.Attribute(strbuilder.ToString()) != null)
                    cp.data_se.userrun.valamb[1, i] = byte.Parse(tmp2.Attribute(strbuilder.ToString()).Value);
            }
            // AMBLIST8_0 to AMBLIST8_15 fill valamblist, with row 0 from RUN and row 1 from CAL.
            tmp = xmluserrun.Element("RUN").Element("AMBLISTS");
            tmp2 = xmluserrun.Element("CAL").Element("AMBLISTS");
            for (int i = 0; i < 16; i++)
            {
                strbuilderinit();
                strbuilder.Append("AMBLIST8_");
                strbuilder.Append(i.ToString());
                if (tmp.Attribute(strbuilder.ToString()) != null)
                    cp.data_se.userrun.valamblist[0, i] = byte.Parse(tmp.Attribute(strbuilder.ToString()).Value);
                if (tmp2.Attribute(strbuilder.ToString()) != null)
                    cp.data_se.userrun.valamblist[1, i] = byte.Parse(tmp2.Attribute(strbuilder.ToString()).Value);
            }
            // AMBCW8_0 to AMBCW8_31 fill valambcw in the same two rows.
            tmp = xmluserrun.Element("RUN").Element("AMBCWS");
            tmp2 = xmluserrun.Element("CAL").Element("AMBCWS");
            for (int i = 0; i < 32; i++)
            {
                strbuilderinit();
                strbuilder.Append("AMBCW8_");
                strbuilder.Append(i.ToString());
                if (tmp.Attribute(strbuilder.ToString()) != null)
                    cp.data_se.userrun.valambcw[0, i] = byte.Parse(tmp.Attribute(strbuilder.ToString()).Value);
                if (tmp2.Attribute(strbuilder.ToString()) != null)
                    cp.data_se.userrun.valambcw[1, i] = byte.Parse(tmp2.Attribute(strbuilder.ToString()).Value);
            }
            // SCNDYN8_0 to SCNDYN8_31 fill valscndyn.
            tmp = xmluserrun.Element("RUN").Element("SCNDYNS");
            tmp2 = xmluserrun.Element("CAL").Element("SCNDYNS");
            for (int i = 0; i < 32; i++)
            {
                strbuilderinit();
                strbuilder.Append("SCNDYN8_");
                strbuilder.Append(i.ToString());
                if (tmp.Attribute(strbuilder.ToString()) != null)
                    cp.data_se.userrun.valscndyn[0, i] = byte.Parse(tmp.Attribute(strbuilder.ToString()).Value);
                if (tmp2.Attribute(strbuilder.ToString()) != null)
                    cp.data_se.userrun.valscndyn[1, i] = byte.Parse(tmp2.Attribute(strbuilder.ToString()).Value);
            }
            // COND8_0 to COND8_30 fill valcond.
            tmp = xmluserrun.Element("RUN").Element("CONDS");
            tmp2 = xmluserrun.Element("CAL").Element("CONDS");
            for (int i = 0; i < 31; i++)
            {
                strbuilderinit();
                strbuilder.Append("COND8_");
                strbuilder.Append(i.ToString());
                if (tmp.Attribute(strbuilder.ToString()) != null)
                    cp.data_se.userrun.valcond[0, i] = byte.Parse(tmp.Attribute(strbuilder.ToString()).Value);
                if (tmp2.Attribute(strbuilder.ToString()) != null)
                    cp.data_se.userrun.valcond[1, i] = byte.Parse(tmp2.Attribute(strbuilder.ToString()).Value);
            }
            // CONDLIST8_0 to CONDLIST8_15 fill valcondlist.
            tmp = xmluserrun.Element("RUN").Element("CONDLISTS");
            tmp2 = xmluserrun.Element("CAL").Element("CONDLISTS");
            for (int i = 0; i < 16; i++)
            {
                strbuilderinit();
                strbuilder.Append("CONDLIST8_");
                strbuilder.Append(i.ToString());
                if (tmp.Attribute(strbuilder.ToString()) != null)
                    cp.data_se.userrun.valcondlist[0, i] = byte.Parse(tmp.Attribute(strbuilder.ToString()).Value);
                if (tmp2.Attribute(strbuilder.ToString()) != null)
                    cp.data_se.userrun.valcondlist[1, i] = byte.Parse(tmp2.Attribute(strbuilder.ToString()).Value);
            }
            // The four calendar selectors are read only from RUN and stored at index 0; CAL has no
            // counterpart here.
            if (xmluserrun.Element("RUN").Attribute("CALDAY") != null)
                cp.data_se.userrun.valcalday[0] = byte.Parse(xmluserrun.Element("RUN").Attribute("CALDAY").Value);
            if (xmluserrun.Element("RUN").Attribute("CALWEEK") != null)
                cp.data_se.userrun.valcalweek[0] = byte.Parse(xmluserrun.Element("RUN").Attribute("CALWEEK").Value);
            if (xmluserrun.Element("RUN").Attribute("CALMONTH") != null)
                cp.data_se.userrun.valcalmonth[0] = byte.Parse(xmluserrun.Element("RUN").Attribute("CALMONTH").Value);
            if (xmluserrun.Element("RUN").Attribute("CALYEAR") != null)
                cp.data_se.userrun.valcalyear[0] = byte.Parse(xmluserrun.Element("RUN").Attribute("CALYEAR").Value);

            // SCREEN must exist. Every LN at any depth is visited in document order, so when an NB
            // repeats, the later line overwrites the words it gives.
            xml = XDoc.Element("MODULO").Element("SCREEN");


            foreach (XElement screenline in xml.Descendants("LN"))
                if (screenline.Attribute("NB") != null)
                {
                    UInt16 nb = UInt16.Parse(screenline.Attribute("NB").Value);
                    // An NB of 0 or above CPSCREEN_LN_NB is ignored without error, while a
                    // non-numeric NB, or one above 65535, throws from UInt16.Parse.
                    if ((nb > 0) && (nb <= ControllerConfig.CPSCREEN_LN_NB))
                    {
                        // The line count is only ever raised here and is never reset, so it ends
                        // as the larger of its previous value and the highest NB read.
                        if (cp.data.CPinfodata.screenline.nb < nb)
                        {
                            cp.data.CPinfodata.screenline.nb = nb;
                        }
                        // NB counts from 1, so the decrement sends LN 1 to CPscreenline[0].
                        nb--;
                        // Eight UInt16 words per line come from _0 to _7. Missing ones keep their
                        // previous values.
                        for (int i = 0; i < 8; i++)
                        {
                            strbuilderinit();
                            strbuilder.Append("_");
                            strbuilder.Append(i.ToString());
                            if (screenline.Attribute(strbuilder.ToString()) != null)
                            {
                                cp.data.CPscreenline[nb].data[i] = UInt16.Parse(screenline.Attribute(strbuilder.ToString()).Value);
                            }
                        }
                    }
                }


        }
        #endregion
    }
}
