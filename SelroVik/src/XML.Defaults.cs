/*
 * Resets a ControllerConfig to a default state by writing fixed values through the reference it
 * receives. It works section by section: DALI groups, ballasts and scenes, DMX counts, DALI
 * sensors, a second ballast and scene set, projectors and their types and colors, sensors,
 * ambiances and ambiance lists, dynamic scenes, conditions, calendars, user run values, and the
 * screen lines. In each section the element count in CPinfodata is set first; then a loop clears
 * each element's name in data_sen with getNameFromstr("") and writes its settings in data or
 * data_se. Apart from one count check and the screen-line loop bound, the method only writes
 * values and never reads earlier contents.
 */
using Plant;

namespace SelroVik
{
    public partial class XML
    {
        /// <summary>
        /// Nothing is allocated here, so every array and sub-object reached through cp must already
        /// exist at the sizes given by the ControllerConfig constants or literal loop bounds,
        /// otherwise the indexing below throws.
        /// </summary>
        public void reinitToCPclass(ref ControllerConfig cp)
        {
            // The group-type and ballast counts start at 1, not 0, while many later sections start
            // their counts at 0.
            cp.data.CPinfodata.daligrtp.nb = 1;
            cp.data.CPinfodata.dalibal.nb = 1;
            int num;
            // The outer index is the ballast and the inner one is the scene, so each scene's value
            // array is indexed by ballast: every ballast gets group value 0 and level 255 in every
            // scene.
            for (num = 0; num < ControllerConfig.CPDALI_BAL_NB; num++)
            {
                cp.data.CPdalibal.grval[num] = 0;
                for (int i = 0; i < ControllerConfig.CPDALISCENE_NB; i++)
                {
                    cp.data_se.daliscene[i].value[num] = 255;
                }
            }

            // This loop counts from 1 and subtracts 1 when indexing, so it covers indices 0 to
            // CPDALI_GR_NB - 1, the same range as the zero-based loops.
            for (num = 1; num <= ControllerConfig.CPDALI_GR_NB; num++)
            {
                cp.data_sen.dali_gr[num - 1].getNameFromstr("");
                cp.data.CPdaligrtp.gr[num - 1].type = 0;
                // The default value 254 is the same as the valmax given to every group type below.
                cp.data.CPdaligrtp.gr[num - 1].defaultvalue = 254;
                cp.data.CPdaligrtp.gr[num - 1].projchaffect = 0;
            }
            for (num = 0; num < ControllerConfig.CPDALI_TYPE_NB; num++)
            {
                cp.data_sen.dali_grtype[num].getNameFromstr("");
                cp.data.CPdaligrtp.type[num].valmin = 1;
                cp.data.CPdaligrtp.type[num].valmax = 254;
                cp.data.CPdaligrtp.type[num].format = 0;
                // Nine calibration points rise in steps of ten: i = 0 gives 10 and i = 8 gives 90,
                // so the byte cast never overflows.
                for (int i = 0; i < 9; i++)
                {
                    cp.data.CPdaligrtp.type[num].calibration[i] = (byte)(10 + 10 * i);
                }
            }

            // These DMX and DALI sensor counts are set to 1, but this method writes no DMX element
            // data.
            cp.data.CPinfodata.dmxgrtp.nb = 1;
            cp.data.CPinfodata.dmxchannel.nb = 1;
            cp.data.CPinfodata.dalicapt8.nb = 1;
            for (num = 0; num < ControllerConfig.CPDALI_CAPT_NB; num++)
            {
                cp.data_sen.dalicapt[num].getNameFromstr("");
                cp.data.CPdalicaptarray.cpdalicapt[num].adr = 0;
                cp.data.CPdalicaptarray.cpdalicapt[num].type = 0;
                for (int i = 0; i < 4; i++)
                {
                    cp.data.CPdalicaptarray.cpdalicapt[num].param[i] = 0;
                }
            }

            // This section repeats the ballast and scene defaults above, using CPdalibal2 and
            // daliscene2 instead.
            cp.data.CPinfodata.daligrtp2.nb = 1;
            cp.data.CPinfodata.dalibal2.nb = 1;
            for (num = 0; num < ControllerConfig.CPDALI_BAL_NB; num++)
            {
                cp.data.CPdalibal2.grval[num] = 0;
                for (int i = 0; i < ControllerConfig.CPDALISCENE_NB; i++)
                {
                    cp.data_se.daliscene2[i].value[num] = 255;
                }
            }

            // Both scene counts are set to 0 even though every scene's ballast levels were filled
            // with 255 above.
            cp.data.CPinfodata.daliscene.nb = 0;
            cp.data.CPinfodata.daliscene2.nb = 0;
            
            cp.data.CPinfodata.projset.nb = 1;
            for (num = 0; num < ControllerConfig.CPPROJ_NB; num++)
            {
                cp.data_sen.proj[num].getNameFromstr("");
                cp.data.CPprojset.projtype[num] = 0;
            }
            
            cp.data.CPinfodata.projtype.nb = 0;
            for (num = 0; num < ControllerConfig.CPPROJ_TYPE_NBMAX; num++)
            {
                cp.data_sen.projtype[num].getNameFromstr("");
                cp.data.CPprojset.projtypechannelsnb[num] = 0;
            }
            
            // The color count starts at 16 while each of the CPPROJ_COLOR_NB colors gets four zero
            // values.
            cp.data.CPinfodata.projcolor16.nb = 16;
            for (num = 0; num < ControllerConfig.CPPROJ_COLOR_NB; num++)
            {
                cp.data_sen.projcolor[num].getNameFromstr("");
                cp.data.CPprojcolor[num].value[0] = 0;
                cp.data.CPprojcolor[num].value[1] = 0;
                cp.data.CPprojcolor[num].value[2] = 0;
                cp.data.CPprojcolor[num].value[3] = 0;
            }
            
            // The mask 65520 clears the low four bits, and the branch rounds the count up to the
            // next multiple of 16. For example, 17 masks to 16 and becomes 32. With the 16 written
            // above, the masked value equals the count, so it stays 16.
            if ((cp.data.CPinfodata.projcolor16.nb & 65520) != cp.data.CPinfodata.projcolor16.nb)
            {
                cp.data.CPinfodata.projcolor16.nb = (ushort)((cp.data.CPinfodata.projcolor16.nb & 65520) + 16);
            }
            
            cp.data.CPinfodata.capt32.nb = 1;
            for (num = 0; num < ControllerConfig.CPCAPT_NB; num++)
            {
                cp.data_sen.capt[num].getNameFromstr("");
                cp.data.CPcaptarray.cpcapt[num].id = 0;
                // A mask of 255 has all eight bits set, while the id is cleared to 0.
                cp.data.CPcaptarray.cpcapt[num].mask = 255;
            }
            
            cp.data.CPinfodata.amb.nb = 0;
            for (num = 0; num < ControllerConfig.CPAMB_NB; num++)
            {
                cp.data_sen.amb[num].getNameFromstr("");
                cp.data.CPamb[num].prog = 0;
                cp.data.CPamb[num].hysteresysonoff = 0;
                // pasv_detect is the only ambiance field given a nonzero default.
                cp.data.CPamb[num].pasv_detect = 128;
                cp.data.CPamb[num].asvvalue = 0;
                cp.data.CPamb[num].asvsensitivity = 0;
                cp.data.CPamb[num].projvalid[0] = 0;
                cp.data.CPamb[num].projvalid[1] = 0;
                cp.data.CPamb[num].projvalid[2] = 0;
                cp.data.CPamb[num].projvalid[3] = 0;
                // The proj array of each ambiance holds one entry per projector, up to CPPROJ_NB.
                for (int i = 0; i < ControllerConfig.CPPROJ_NB; i++)
                {
                    cp.data.CPamb[num].proj[i] = 0;
                }
            }
            
            cp.data.CPinfodata.amblist4.nb = 0;
            for (num = 0; num < ControllerConfig.CPAMB_LIST_NB; num++)
            {
                cp.data_sen.amblist[num].getNameFromstr("");
                // Each ambiance list holds CP_SCNAMBLIST_MAXAMBLIST ambiance slots, and all of
                // them are cleared.
                for (int i = 0; i < ControllerConfig.CP_SCNAMBLIST_MAXAMBLIST; i++)
                {
                    cp.data.CPamblist[num].amb[i] = 0;
                }
            }
            
            cp.data.CPinfodata.ambcw.nb = 0;
            for (num = 0; num < ControllerConfig.CPAMBCW_NB; num++)
            {
                cp.data_sen.ambcw[num].getNameFromstr("");
                cp.data.CPambcw[num].projnb = 0;
                cp.data.CPambcw[num].mode = 0;
                cp.data.CPambcw[num].projvalue[0] = 0;
                cp.data.CPambcw[num].projvalue[1] = 0;
                cp.data.CPambcw[num].detect_Lux = 0;
                cp.data.CPambcw[num].detect_Lux2 = 0;
                cp.data.CPambcw[num].detect_CT = 0;
                cp.data.CPambcw[num].detect_CT2 = 0;
                cp.data.CPambcw[num].CTref = 0;
                cp.data.CPambcw[num].Luxref = 0;
                cp.data.CPambcw[num].progtime = 0;
                cp.data.CPambcw[num].sensitivity = 0;
                cp.data.CPambcw[num].reserved = 0;
            }
            
            cp.data.CPinfodata.scndyn.nb = 0;
            for (num = 0; num < ControllerConfig.CPSCNDYN_NB; num++)
            {
                cp.data_sen.scndyn[num].getNameFromstr("");
                cp.data.CPscndyn[num].projvalid[0] = 0;
                cp.data.CPscndyn[num].projvalid[1] = 0;
                cp.data.CPscndyn[num].projvalid[2] = 0;
                cp.data.CPscndyn[num].projvalid[3] = 0;
                // Each dynamic scene holds CPSCNDYN_STEPNB command slots, and all of them are
                // zeroed.
                for (int i = 0; i < ControllerConfig.CPSCNDYN_STEPNB; i++)
                {
                    cp.data.CPscndyn[num].cmd[i] = 0;
                }
            }
            
            cp.data.CPinfodata.cond.nb = 0;
            for (num = 0; num < ControllerConfig.CPCOND_NB; num++)
            {
                cp.data_sen.cond[num].getNameFromstr("");
                cp.data.CPcond[num].projvalid[0] = 0;
                cp.data.CPcond[num].projvalid[1] = 0;
                cp.data.CPcond[num].projvalid[2] = 0;
                cp.data.CPcond[num].projvalid[3] = 0;
                cp.data.CPcond[num].tforcage = 0;
                // Each of the CPCOND_BASENB base entries has every field zeroed, including the
                // nested run type and number.
                for (int i = 0; i < ControllerConfig.CPCOND_BASENB; i++)
                {
                    cp.data.CPcond[num].cbase[i].capt1 = 0;
                    cp.data.CPcond[num].cbase[i].capt2 = 0;
                    cp.data.CPcond[num].cbase[i].consigne1 = 0;
                    cp.data.CPcond[num].cbase[i].consigne2 = 0;
                    cp.data.CPcond[num].cbase[i].modif = 0;
                    cp.data.CPcond[num].cbase[i].opnum = 0;
                    cp.data.CPcond[num].cbase[i].run.type = 0;
                    cp.data.CPcond[num].cbase[i].run.nb = 0;
                    cp.data.CPcond[num].cbase[i].tfiltrage = 0;
                }
            }
            
            cp.data.CPinfodata.condlist4.nb = 0;
            for (num = 0; num < ControllerConfig.CPCOND_LIST_NB; num++)
            {
                cp.data_sen.condlist[num].getNameFromstr("");
                // The bound of 16 conditions per list is a literal here, not a ControllerConfig
                // constant.
                for (int i = 0; i < 16; i++)
                {
                    cp.data.CPcondlist[num].cond[i] = 0;
                }
            }

            cp.data.CPinfodata.calday.nb = 0;
            for (num = 0; num < ControllerConfig.CPCAL_DAY_NB; num++)
            {
                cp.data_sen.calday[num].getNameFromstr("");
                for (int i = 0; i < ControllerConfig.CPCAL_DAYSTEPNB; i++)
                {
                    // Calendar day, week and month entries live in data_se, while their names stay
                    // in data_sen.
                    cp.data_se.calday[num].def[i].h = 0;
                    cp.data_se.calday[num].def[i].min = 0;
                    cp.data_se.calday[num].def[i].run.type = 0;
                    cp.data_se.calday[num].def[i].run.nb = 0;
                }
            }

            cp.data.CPinfodata.calweek.nb = 0;
            for (num = 0; num < ControllerConfig.CPCAL_WEEK_NB; num++)
            {
                cp.data_sen.calweek[num].getNameFromstr("");
                // Each week holds seven day entries, and each month below holds 28.
                for (int i = 0; i < 7; i++)
                {
                    cp.data_se.calweek[num].day[i] = 0;
                }
            }

            cp.data.CPinfodata.calmonth.nb = 0; 
            for (num = 0; num < ControllerConfig.CPCAL_MONTH_NB; num++)
            {
                cp.data_sen.calmonth[num].getNameFromstr("");
                for (int i = 0; i < 28; i++)
                {
                    cp.data_se.calmonth[num].dayinmonth[i] = 0;
                }
            }

            // The year calendar count is set to 0 with no element loop, and the screen line count
            // is set to 4 here and again before the screen fill.
            cp.data.CPinfodata.calyear.nb = 0; 
            cp.data.CPinfodata.screenline.nb = 4;
            
            cp.data.CPinfodata.userrun.nb = 1;
            // Each user run array has two rows, indexed 0 and 1, and both rows are cleared across
            // a fixed column count: 31, 16, 32, 32, 31 and 16 in the order of the loops below.
            for (int i = 0; i < 31; i++)
            {
                cp.data_se.userrun.valamb[0, i] = 0;
                cp.data_se.userrun.valamb[1, i] = 0;
            }
            for (int i = 0; i < 16; i++)
            {
                cp.data_se.userrun.valamblist[0, i] = 0;
                cp.data_se.userrun.valamblist[1, i] = 0;
            }
            for (int i = 0; i < 32; i++)
            {
                cp.data_se.userrun.valambcw[0, i] = 0;
                cp.data_se.userrun.valambcw[1, i] = 0;
            }
            for (int i = 0; i < 32; i++)
            {
                cp.data_se.userrun.valscndyn[0, i] = 0;
                cp.data_se.userrun.valscndyn[1, i] = 0;
            }
            for (int i = 0; i < 31; i++)
            {
                cp.data_se.userrun.valcond[0, i] = 0;
                cp.data_se.userrun.valcond[1, i] = 0;
            }
            for (int i = 0; i < 16; i++)
            {
                cp.data_se.userrun.valcondlist[0, i] = 0;
                cp.data_se.userrun.valcondlist[1, i] = 0;
            }
            // The calendar user run values are single two-entry arrays rather than two-row tables.
            cp.data_se.userrun.valcalday[0] = 0;
            cp.data_se.userrun.valcalday[1] = 0;
            cp.data_se.userrun.valcalweek[0] = 0;
            cp.data_se.userrun.valcalweek[1] = 0;
            cp.data_se.userrun.valcalmonth[0] = 0;
            cp.data_se.userrun.valcalmonth[1] = 0;
            cp.data_se.userrun.valcalyear[0] = 0;
            cp.data_se.userrun.valcalyear[1] = 0;
            
            cp.data.CPinfodata.planproj.nb = 1;
            // The count is rewritten to 4 right before the loop, which reads it as its bound, so
            // exactly four lines are filled.
            cp.data.CPinfodata.screenline.nb = 4;
            for (int line = 0; line < cp.data.CPinfodata.screenline.nb; line++)
            {
                for (int col = 0; col < 20; col++)
                {
                    // 32 is the ASCII code for a space, so 4 lines of 20 columns give 80 cells
                    // that all hold spaces.
                    cp.data.CPscreenline[line].data[col] = 32;
                }
            }
            
            // The winsoft count ends the reset at 1, and no winsoft element data is written here.
            cp.data.CPinfodata.winsoft.nb = 1;
        }
    }
}
